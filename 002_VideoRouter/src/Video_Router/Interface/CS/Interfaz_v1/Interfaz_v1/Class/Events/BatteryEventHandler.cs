/*
 * Callback signature for battery replies, taking a single BatteryEventArgs; Principal reads its
 * val.
 */
namespace Interfaz_v1.Class.Events
{
    public delegate void BatteryEventHandler(BatteryEventArgs e);
}
