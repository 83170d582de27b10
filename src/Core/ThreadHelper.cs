using System;
using System.Linq;
using System.Threading;

namespace Zalvovex.Core {
    public sealed class ThreadHelper : IDisposable {

        private ThreadDeleg Deleg;
        private ManualResetEvent[] slots;


        public ThreadHelper(int width,int height,int maxPixels,ThreadDeleg deleg) {
            int processorCount = Environment.ProcessorCount;
            slots = new ManualResetEvent[processorCount];
            for (int i = 0; i < slots.Length; i++) {
                slots[i] = new ManualResetEvent(true);
            }
            Deleg = deleg;
            // rowsPerPiece is how many rows fit in maxPixels. For example, width 100 and maxPixels 1000
            // give 10 rows, so height 95 needs ceil(9.5) = 10 pieces, never fewer than one per
            // core.
            double rowsPerPiece = (double)maxPixels / width;
            int pieces = Math.Max(processorCount, (int)Math.Ceiling(height / rowsPerPiece));
            for (int i = 0; i < pieces; i++) {
                int subHeight = height / pieces;
                int startIndex = i * subHeight;
                // The last band runs to height - 1 so the rows lost to integer division are still
                // covered.
                int endIndex = i < pieces - 1 ? (i + 1) * subHeight - 1 : height - 1;
                // WaitAny blocks until a slot is free, so at most processorCount bands run at once
                // and the constructor returns only after the last band is queued.
                int thisIndex = WaitHandle.WaitAny(slots); ;
                slots[thisIndex].Reset();
                object obj = new object[] { startIndex, endIndex, thisIndex, Thread.CurrentThread.Priority };
                ThreadPool.QueueUserWorkItem(new WaitCallback(startThread), obj);
            }
        }

        /// <summary>
        /// Dispose is the point that waits for every band to finish, then closes the slots.
        /// </summary>
        public void Dispose() {
            for (int i = 0; i < slots.Length; i++) {
                slots[i].WaitOne();
                slots[i].Close();
            }
            System.GC.SuppressFinalize(this);
        }

        private void startThread(object obj) {
            object[] objArray=obj as object[];
            Thread.CurrentThread.Priority = (ThreadPriority)objArray[3];
            Deleg((int)objArray[0], (int)objArray[1]);
            // The slot is signalled only if Deleg returns; an exception leaves it reset and
            // Dispose would wait forever.
            slots[(int)objArray[2]].Set();
        }
    }
}
