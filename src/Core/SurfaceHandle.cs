/*
 * A critical handle whose raw pointer is read and set directly; releasing it frees nothing and
 * reports success.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace Zalvovex.Core {
	public class SurfaceHandle : CriticalHandleZeroOrMinusOneIsInvalid {
        public IntPtr Ptr {
            get {
                return handle;
            }
            set {
                handle = value;
            }
        }


        protected override bool ReleaseHandle() {
            return true;
        }
    }
}
