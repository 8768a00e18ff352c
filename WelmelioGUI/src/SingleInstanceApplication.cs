/*
 * Wraps the Visual Basic application model so the GUI runs as a single instance with visual
 * styles, taking one form to run as its main window.
 */
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;
using System.Collections.ObjectModel;
using System.Collections;

namespace Welmelio
{
    // Using VB bits to detect single instance and process accordingly.
    class SingleInstanceApplication : WindowsFormsApplicationBase
    {
        public SingleInstanceApplication()
        {
            InitializeAppProperties();
        }

        public SingleInstanceApplication(AuthenticationMode mode)
            : base(mode)
        {
            InitializeAppProperties();
        }

        /// <summary>
        /// Both constructors call this. With IsSingleInstance set, a second launch hands over to
        /// the running instance's StartupNextInstance event.
        /// </summary>
        protected virtual void InitializeAppProperties()
        {
            IsSingleInstance = true;
            EnableVisualStyles = true;
        }

        /// <summary>
        /// Sets the main form, then runs with the process's command-line arguments copied into an
        /// array; the call returns when that form closes.
        /// </summary>
        public virtual void Run(Form mainForm)
        {
            this.MainForm = mainForm;
            this.Run(base.CommandLineArgs);
        }

        private void Run(ReadOnlyCollection<string> commandLineArgs)
        {
            ArrayList argList = new ArrayList(commandLineArgs);
            string[] args = (string[])argList.ToArray(typeof(string));
            base.Run(args);
        }
    }
}
