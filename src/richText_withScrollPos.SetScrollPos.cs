/*
 * Copies the POINT into unmanaged memory so its address can travel as lParam of EM_SETSCROLLPOS,
 * freeing that memory in finally even when SendMessage throws.
 */
using System;
using System.Runtime.InteropServices;

namespace DORRETIX
{
    public partial class richText_withScrollPos
    {
        /// <summary>
        /// Envia EM_SETSCROLLPOS con el punto, que va en pixeles.
        /// </summary>
        public void SetScrollPos(POINT p)
        {
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(p));
            try
            {
                // false, since the memory was just allocated and holds no old structure to
                // release.
                Marshal.StructureToPtr(p, lParam, false);
                SendMessage(this.Handle, EM_SETSCROLLPOS, 0, lParam);
            }
            finally
            {
                Marshal.FreeHGlobal(lParam);
            }
        }
    }
}
