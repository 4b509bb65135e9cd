using System;
using System.Runtime.InteropServices;

namespace DORRETIX
{
    public partial class richText_withScrollPos
    {
        /// <summary>
        /// Envia EM_SETSCROLLPOS con el punto; sin user32 (Mono) lleva el texto hasta el caret.
        /// </summary>
        public void SetScrollPos(POINT p)
        {
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(p));
            try
            {
                Marshal.StructureToPtr(p, lParam, false);
                SendMessage(this.Handle, EM_SETSCROLLPOS, 0, lParam);
            }
            catch (DllNotFoundException)
            {
                base.ScrollToCaret();
            }
            finally
            {
                Marshal.FreeHGlobal(lParam);
            }
        }
    }
}
