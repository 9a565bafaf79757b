/*
 * A hidden native window that passes WM_COPYDATA and every message at or above WM_USER to the
 * delegate given at construction, returning its result; WM_DESTROY ends the thread's message loop
 * and then still gets default handling.
 */
using System;
using System.Windows.Forms;

namespace GarlaTix.BNCS {
    /*
     * BNCSRxWindow
     * Hidden window that receives the BNCS messages and passes them to
     * the delegate supplied at construction time.
     */
    internal class BNCSRxWindow : NativeWindow {
        protected RxMessageDelegate rxDelegate;
        internal delegate IntPtr RxMessageDelegate(Message message);

        protected const int WM_COPYDATA = 74;
        protected const int WM_USER = 1024;
        protected const int WM_DESTROY = 2;

        internal BNCSRxWindow(RxMessageDelegate receiveDelegate) {
            if (receiveDelegate == null) {
                throw new ArgumentNullException("receiveDelegate", "BNCSRxWindow::BNCSRxWindow supplied with null delegate.");
            }

            rxDelegate = receiveDelegate;

            CreateParams cp = new CreateParams();
            cp.Caption = ".Net/BNCS client library Message Receive Window";
            cp.ClassName = null;

            // The handle belongs to the constructing thread, whose message loop must run for
            // messages to arrive.
            CreateHandle(cp);
        }

        protected override void WndProc(ref Message message) {
            switch (message.Msg) {
                case WM_DESTROY:
                    Application.ExitThread();  //used to exit if we're running a loop
                    break;
                case WM_COPYDATA:
                    message.Result = rxDelegate(message);
                    return;
            }

            // For example 2722 is at least 1024, so it goes to the delegate.
            if (message.Msg >= WM_USER) {
                message.Result = rxDelegate(message);
                return;
            }
            base.WndProc(ref message);
        }

    }
}
