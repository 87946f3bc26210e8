using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Clones from the main thread and executes in the reader thread
    /// </summary>
    [ManageableJobStopable]
    [ManageableJobPausable]
    public class ThreadedSpaceReader : ManagableThreadJob
    {
        #region Reader Queue Element Class

        /// <summary>
        /// One read result handed from the reader thread to the consumer, pairing a buffer with the
        /// byte offset it was read from.
        /// </summary>
        public class SpaceReaderQueueElement
        {
            public ulong SpacePosition;     // position on the original ILinear space
            public Segment Buffer;          // pointer to the sequence buffer
        }

        #endregion

        #region Instance Variables

        /// <summary>
        /// Filled buffers flow reader to consumer through one queue and return through the other,
        /// so the buffer count passed to the constructor bounds memory and how far the reader can
        /// run ahead.
        /// </summary>
        private ResourceQueue<SpaceReaderQueueElement> __ReadyBuffers;
        private ResourceQueue<Segment> __FreeBuffers;

        private ILinearSpace __Space;
        private ulong __CurrentReaderPosition;
        private bool __ReadComplete;

        #endregion

        #region Events

        public delegate void OnReaderExceptionProc(ThreadedSpaceReader Reader, ulong Pos, uint ReadSize, Exception InnerException);
        public delegate void OnReaderProgressProc(ThreadedSpaceReader Reader, ulong BytesComplete);

        public event OnReaderExceptionProc OnReaderException;
        public event OnReaderProgressProc OnReaderProgress;

        #endregion

        #region Construction

        public ThreadedSpaceReader(ILinearSpace Space, uint BufferSize, uint Buffers)
        {
            __ReadyBuffers = new ResourceQueue<SpaceReaderQueueElement>(Buffers);
            __FreeBuffers = new ResourceQueue<Segment>(Buffers);

            __Space = Space;
            for (uint i = 0; i < Buffers; i++)
            {
                __FreeBuffers.Enqueue(new Segment(BufferSize));
            }

            // Wiring the virtual handlers here keeps each event non-empty, so subclasses can
            // override instead of subscribing.
            OnReaderException += new OnReaderExceptionProc(DoOnReaderException);
            OnReaderProgress += new OnReaderProgressProc(DoOnReaderProgress);

            __CurrentReaderPosition = 0;
        }

        #endregion

        #region Virtual Event Handlers
        protected virtual void DoOnReaderException(ThreadedSpaceReader Reader, ulong Pos, uint ReadSize, Exception InnerException)
        {
        }
        protected virtual void DoOnReaderProgress(ThreadedSpaceReader Reader, ulong BytesComplete)
        {
        }
        #endregion

        #region Manageable Job Overrides

        protected override void DoOnStopQuery(ManagableThreadJob Job)
        {
            base.DoOnStopQuery(Job);
            // A null in the free queue wakes a reader blocked waiting for a buffer; the reader
            // treats null as the signal to leave its loop.
            __FreeBuffers.Enqueue(null);
        }

        /// <summary>
        /// Reads the space front to back in buffer-sized chunks until the end or a stop request.
        /// </summary>
        protected override void JobProc(object Context)
        {
            __CurrentReaderPosition = 0;
            bool GetNewBuffer = true;
            Segment buf = null;

            while (__CurrentReaderPosition < __Space.Size)
            {
                if (IsStopping)
                    break;

                if (GetNewBuffer)
                {
                    buf = __FreeBuffers.Dequeue();
                }
                
                // Null comes from the stop path (seen at the loop head) or when no buffer came back
                // within the queue's short wait.
                if (buf == null)
                    continue;

                uint ReadSize = (uint)buf.Size;
                // The last chunk can be shorter than a buffer. For example, with a 1000-byte space
                // and 256-byte buffers, the fifth read is 232 bytes into a new segment, and the
                // pooled buffer is not used for it.
                if (__CurrentReaderPosition + ReadSize > __Space.Size)
                {
                    // Recreate the smaller segment
                    ReadSize = (uint)(__Space.Size - __CurrentReaderPosition);
                    buf = new Segment(ReadSize);
                }

                EnterPausableSection();
                try
                {
                    __Space.ReadData(__CurrentReaderPosition, ReadSize, buf);
                    SpaceReaderQueueElement sbuf = new SpaceReaderQueueElement();
                    sbuf.Buffer = buf;
                    sbuf.SpacePosition = __CurrentReaderPosition;
                    __ReadyBuffers.Enqueue(sbuf);
                    GetNewBuffer = true;
                }
                catch (Exception e)
                {
                    // On failure a null goes to the consumer as a gap marker, the failed range is
                    // still skipped by the position advance below, and the same buffer is reused
                    // for the next read.
                    SyncronizedCall(OnReaderException, this, __CurrentReaderPosition, ReadSize, e);
                    __ReadyBuffers.Enqueue(null);
                    GetNewBuffer = false;
                }
                finally
                {
                    LeavePausableSection();
                }
                __CurrentReaderPosition += ReadSize;
                SyncronizedCall(OnReaderProgress, this, __CurrentReaderPosition);
            }
            // ReadComplete reports true once this is set and the consumer has taken every buffer.
            __ReadComplete = true;
        }
        #endregion

        #region Public properties & methods

        public bool ReadComplete
        {
            get { return __ReadComplete && __ReadyBuffers.Count == 0; }
        }
                   

        public void Start()
        {
            Start(null);
        }

        public ulong CurrentReaderPosition
        {
            get { return __CurrentReaderPosition; }
        }

        public void EnqueueFreeBuffer(Segment Buffer)
        {
            __FreeBuffers.Enqueue(Buffer);
        }

        /// <summary>
        /// Returns null when no buffer came within a short wait or where a read failed, so a null
        /// does not by itself mean the end.
        /// </summary>
        public SpaceReaderQueueElement DequeueReadyBuffer()
        {
            lock (__ReadyBuffers)
            {
                return __ReadyBuffers.Dequeue();
            }
        }


        #endregion
    }
}
