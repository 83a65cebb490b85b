using System;
using System.Collections.Generic;
using Draderel.Common.Logging;

namespace Draderel.Common.Upload
{
    /// <summary>
    /// An upload task in a chain: after it ends (done or given up) the next node runs. The first
    /// node of a chain is what callers hold; its Finished flag is set when the last node has ended.
    /// </summary>
    public abstract class LinkedUploadTask : IUploadTask
    {
        private LinkedUploadTask next;
        private LinkedUploadTask head;
        private volatile bool finished;

        protected LinkedUploadTask()
        {
            head = this;
        }

        /// <summary>
        /// True once this node's chain has ended (set on the first node and on the last).
        /// </summary>
        public bool Finished
        {
            get { return finished; }
        }

        public abstract void OnCreate();

        /// <summary>
        /// Tasks that upload in OnCreate have nothing left to write.
        /// </summary>
        public virtual bool Write(int bytes)
        {
            return false;
        }

        public virtual IUploadTask Finish()
        {
            if (next != null)
            {
                return next;
            }
            finished = true;
            head.finished = true;
            return null;
        }

        /// <summary>
        /// Gives this node up and goes on with the chain.
        /// </summary>
        public virtual IUploadTask HandleExeption(Exception e)
        {
            Log.Warning(e);
            return Finish();
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Links the nodes in their order and returns the first, null for none.
        /// </summary>
        public static T LinkNodes<T>(IList<T> nodes) where T : LinkedUploadTask
        {
            if (nodes == null || nodes.Count == 0)
            {
                return null;
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                nodes[i].head = nodes[0];
                nodes[i].next = i + 1 < nodes.Count ? nodes[i + 1] : null;
            }
            return nodes[0];
        }
    }
}
