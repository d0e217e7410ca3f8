#region using list

using System;
using System.Windows.Forms;

using EyeXFramework;
using EyeXFramework.Forms;

#endregion

namespace Interfaz_v1
{
    /// <summary>
    /// Owns the single FormsEyeXHost shared by the form.
    /// </summary>
    static class Program
    {

        #region Atributes
        /// <summary>
        /// Instancia de EyeXHost compartida por la aplicacion.
        /// </summary>
        private static FormsEyeXHost _eyeXHost = new FormsEyeXHost();
        #endregion

        #region Program starting function

        #region Main

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
            // throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Blocks until Principal closes, and Principal disposes the shared host while closing.
            Application.Run(new Principal());

        }

        #endregion

        #endregion

        #region Eye tracker host

        /// <summary>
        /// Instancia EyeXHost para la aplicacion.
        /// </summary>
        public static FormsEyeXHost EyeXHost
        {
            get { return _eyeXHost; }
        }

        #endregion
    }
}
