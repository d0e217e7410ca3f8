/*
 * Callback signature for frame events; Principal copies e.frame into its Video_box image.
 */
namespace Interfaz_v1.Class.Events
{
    public delegate void NewVideoFrameEventHandler(NewVideoFrameEventArgs e);
}
