/*
 * Collects incoming bytes in a fixed-size buffer and, on a background thread, cuts them into
 * min_frame-sized chunks that are run through Adpcm_code and raised through the Code_Update event.
 * Enqueue appends bytes under MyLock and sets IsAny once at least min_frame bytes are held.
 * Dequeue_Process keeps checking IsAny, and while it is set it calls dequeue, which takes the
 * first min_frame bytes and shifts the rest to the front. Start_Dequeue clears the buffer and
 * coder state before starting the thread, and Stop_Dequeue or Close abort it.
 */
using System;
using ZalroTor.Events;
using System.Threading;

namespace ZalroTor
{
    /// <summary>
    /// 环形队列
    /// </summary>
    internal class buffer_queue
    {
        /// <summary>
        /// 当前队列的数据
        /// </summary>
        private byte[] buffer;

        /// <summary>
        /// 当前队列的数据偏移量
        /// </summary>
        private int buffer_offset;

        /// <summary>
        /// 最小数据字节长度
        /// </summary>
        private int min_frame;

        /// <summary>
        /// 当前队列的缓存总长度
        /// </summary>
        private int buffer_length;

        /// <summary>
        /// 设置筛选条件：只有当满足数据长度要求时才会继续处理
        /// </summary>
        private bool IsAny;

        private Thread Dequeue_Thread;

        private Adpcm_code Code;

        /// <summary>
        /// 数据解码完成事件
        /// </summary>
        public event NewAudioFrameEventHandler Code_Update;

        public object MyLock = new object();

        /// <summary>
        /// 环形队列
        /// </summary>
        /// <param name="min">最小截取字节数</param>
        /// <param name="length">队列缓存总长度</param>
        public buffer_queue(int min, int length,bool isdecode)
        {
            this.min_frame = min;
            this.buffer_length = length;
            buffer_offset = 0;
            IsAny = false;
            buffer = new byte[buffer_length];
            Code = new Adpcm_code(isdecode);
        }

        /// <summary>
        /// 将字节数组入队等待处理
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="frame_length"></param>
        public void Enqueue(byte[] frame, int frame_length)
        {
            lock (MyLock)
            {
                // The bytes go in at buffer_offset, so the total held must stay within
                // buffer_length or Array.Copy throws.
                Array.Copy(frame, 0, buffer, buffer_offset, frame_length);
                buffer_offset += frame_length;
            }
            if (!IsAny && buffer_offset >= min_frame)//当缓存数据长度大于最小帧数据时表示可以进行下一步处理
            {
                IsAny = true;
            }
        }

        private byte[] dequeue()
        {
            byte[] f = new byte[min_frame];

            lock (MyLock)
            {
                Array.Copy(buffer, 0, f, 0, min_frame);
                buffer_offset -= min_frame;
                // With min_frame 320 and 500 bytes held, bytes 0–319 go to f, buffer_offset
                // becomes 180, and bytes 320–499 move down to indices 0–179.
                Array.Copy(buffer, min_frame, buffer, 0, buffer_offset);
            }

            if (IsAny && buffer_offset < min_frame)
            {
                IsAny = false;
            }
            return f;
        }

        public void Start_Dequeue()
        {
            // Reset runs even when the thread is already running, so it throws away any buffered
            // bytes and coder state.
            Reset();
            if (Dequeue_Thread == null)
            {
                Dequeue_Thread = new Thread(Dequeue_Process);
                Dequeue_Thread.Start();
            }
        }

        public void Stop_Dequeue()
        {
            if (Dequeue_Thread != null)
            {
                Dequeue_Thread.Abort();
                Dequeue_Thread = null;
            }
        }

        public void Close()
        {
            Stop_Dequeue();
        }

        private void Reset()
        {
            buffer_offset = 0;
            IsAny = false;
            buffer = new byte[buffer_length];
            Code.Reset();
        }

        private void Dequeue_Process()
        {
            while (true)
            {
                // Nothing in this loop waits. It checks IsAny over and over and ends only when
                // Stop_Dequeue aborts the thread.
                if (IsAny)
                {
                    // min_frame is passed as the chunk length, and subscribers receive the array
                    // that Code returns.
                    byte[] frame = Code.Code(dequeue(), min_frame);
                    OnCode_Update(new NewAudioFrameEventArgs(frame));
                }
            }
        }

        private void OnCode_Update(NewAudioFrameEventArgs e)
        {
            if (Code_Update != null)
            {
                Code_Update(e);
            }
        }
    }
}
