/*
 * Panel that paints only in WM_PAINT with optimized double buffering, which reduces flicker on
 * repeated redraws.
 */
using System.Windows.Forms;


namespace Interfaz_v1.Class.Panel
{
    class MyPanel : System.Windows.Forms.Panel
    {
        public MyPanel()
        {
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }
    }
}
