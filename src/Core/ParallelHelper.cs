using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalvovex.Core {
    public static class ParallelHelper {
        private static Action<int> el;

        public static ParallelLoopResult For<TLocal>(int fromInclusive, int toExclusive,
            Func<TLocal> localInit, Func<int, TLocal, TLocal> body) {
            // Parallel.For runs bodies on pool threads, so the caller's priority is captured here
            // and applied to each worker in localInit.
            ThreadPriority parentThreadPriority = System.Threading.Thread.CurrentThread.Priority;
            Thread parentThread = System.Threading.Thread.CurrentThread;

            return Parallel.For<TLocal>(fromInclusive, toExclusive,
                () => {
                    // localInit runs once per worker task, so the priority is set once per thread
                    // rather than per index; localFinally gives a pool thread back its Normal
                    // priority.
                    System.Threading.Thread.CurrentThread.Priority = parentThreadPriority;
                    return localInit();
                },
                (index, po, local) => {
                    return body(index, local);
                },
                (x) => { RestorePriority(parentThread); }
            );
        }

        public static ParallelLoopResult For<TLocal>(int fromInclusive, int toExclusive,
            Func<TLocal> localInit, Func<int, TLocal, TLocal> body, Action<TLocal> final) {
            ThreadPriority parentThreadPriority = System.Threading.Thread.CurrentThread.Priority;
            Thread parentThread = System.Threading.Thread.CurrentThread;

            return Parallel.For<TLocal>(fromInclusive, toExclusive,
                () => {
                    System.Threading.Thread.CurrentThread.Priority = parentThreadPriority;
                    return localInit();
                },
                (index, po, local) => {
                    return body(index, local);
                },
                (x) => { final(x); RestorePriority(parentThread); }
            );
        }

        public static ParallelLoopResult For(int fromInclusive, int toExclusive, Action<int> body) {
            ThreadPriority parentThreadPriority = System.Threading.Thread.CurrentThread.Priority;
            Thread parentThread = System.Threading.Thread.CurrentThread;

            // At Normal priority no adjustment is needed, so the plain overload avoids the
            // per-task local state.
            if (parentThreadPriority == ThreadPriority.Normal) {
                //Change Nothing Using Normal Function
                return Parallel.For(fromInclusive, toExclusive, body);
            } else {
                //Adapt Child Threads Priority
                return Parallel.For<int>(fromInclusive, toExclusive,
                    () => {
                        System.Threading.Thread.CurrentThread.Priority = parentThreadPriority;
                        // The int local carries no data; it exists only so localInit can set the
                        // priority.
                        return 0;
                    },
                    (index, po, nullObject) => {
                        body(index);
                        return 0;
                    },
                    (x) => { RestorePriority(parentThread); }
                );
            }
        }
        private static void RestorePriority(Thread parentThread) {
            // The caller's own thread may run part of the loop and keeps its priority.
            if (System.Threading.Thread.CurrentThread != parentThread)
                System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Normal;
        }
        /// <summary>
        /// 获取按处理器数量平均分配的起始位置数组
        /// </summary>
        /// <param name="height">范围</param>
        public static int[] GetThreadArray(int height) {
            // Rows are split evenly by core count; the remainder goes to no start entry. For
            // example, height 10 on 4 cores gives averageHeight 2 and starts 0, 2, 4, 6.
            int processorCount = Environment.ProcessorCount;
            int averageHeight = height / processorCount;
            int[] array = new int[processorCount];
            for (int i = 0; i < processorCount; i++) {
                array[i] = averageHeight * i;
            }
            return array;
        }
    }
}
