/*
 * Entry point that starts the redirector unless more than one process with the given name is
 * running, then keeps a Windows Forms message loop alive without a main form.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace DORRETIX
{
	/// <summary>
	/// Summary description for main.
	/// </summary>
    public class cMain
    {
        public cMain()
        {
        }
		static  void Main() 
		{
            // The count includes this process when it carries that name, so more than one means
            // another instance is running.
            Process[] myProcesses = Process.GetProcessesByName("Redirecor Serie");
            if (myProcesses.Length > 1)
                Console.WriteLine("ERROR, existe otro redirector ejecutandose.");
            else
            {
                Console.WriteLine("Redirector corriendo...");
                // The window object is created before the message loop starts; Application.Run
                // without a form keeps running until the thread is told to exit.
                cPrincipal ventana = new cPrincipal();

                // lanza el thread principal WinMain de winform;
                Application.Run();
            }
            
		}
    }
}
