/*
 * A RichTextBox that counts appended entries and scrolls so that the newest ones stay in view.
 * myAppendText and myClear keep NumLines in step with what was added. myScrollToCaret combines
 * that count with the control's Height and PreferredHeight to compute a vertical position, which
 * it hands to SetScrollPos.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms; 

namespace DORRETIX
{
    public partial class richText_withScrollPos : RichTextBox 
    { 
        public const int WM_USER			= 0x400;
        /// <summary>
        /// RichEdit messages are numbered from WM_USER, so these come to 0x41D and 0x41E.
        /// </summary>
        public const int EM_GETSCROLLPOS	= WM_USER + 29;
        public const int EM_SETSCROLLPOS	= WM_USER + 30; 

        /// <summary>
        /// Sequential layout matches the Win32 POINT that the scroll-position messages use through
        /// lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] 
        public struct POINT 
        {
            public int x; 
            public int y; 
        }
 
        [DllImport("user32", EntryPoint = "SendMessage")] 
        public static extern int SendMessage(IntPtr hwnd, int wMsg, int wParam, IntPtr lParam); 
        
        [DllImport("user32", EntryPoint = "PostMessage")]
        public static extern int PostMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        private int numLines;

        public richText_withScrollPos()
        { 
            this.NumLines = 0;
        }

        public void myAppendText(string text)
        {
            base.AppendText(text);
            // Adds one per call whatever the text holds, so text with several line breaks still
            // counts as one.
            ++this.NumLines;
        }

        public void myClear()
        {
            base.Clear();
            
            this.NumLines = 0;
        }

        public int NumLines
        {
            get{return this.numLines;}
            set{this.numLines = value;}
        }

        public void myScrollToCaret() 
        { 
            // step estimates how many lines fit, e.g. height 200 and line height 25 give
            // 200/(25-5) = 10.
            int step = 0;
            if(base.Height > 400)
                    step = base.Height/(base.PreferredHeight-6);
                else
                    step = base.Height/(base.PreferredHeight-5);
            // Scrolls only once there are at least as many entries as fit. For example, with
            // PreferredHeight 25, step 10 and NumLines 12, p.y = (25-6)*(12-10) + 25 = 63.
            if(this.NumLines >= step)
            {
                richText_withScrollPos.POINT p = new richText_withScrollPos.POINT(); 
                p.y = (base.PreferredHeight - 6)*(this.NumLines - step) + base.PreferredHeight;
                this.SetScrollPos(p);
            }
        } 
    }
}
