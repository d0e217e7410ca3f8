using System;
using NAudio.Wave;
using ZalroTor.Events;

namespace ZalroTor
{
    /// <summary>
    /// This class used NAudio open source library for receiving audio data from Norvenix IP Camera &
    /// sending audio data to Norvenix's IP Camera with a PC's microphone.
    /// </summary>
    public class Sound
    {
        #region private variables

        private DirectSoundOut waveOut = null;
        private BufferedWaveProvider bufferedWaveProvider = null;
        private WaveFormat DecodedFormat = null;
        private WaveFormat EncodedFormat = null;
        private WaveIn waveIn = null;

        private buffer_queue Decode_Queue = null;
        private buffer_queue Encode_Queue = null;

        #endregion

        #region public members

        /// <summary>
        /// Event fires while a PC's microphone has a buffer for Norvenix's IP Camera.
        /// </summary>
        public event NewAudioFrameEventHandler NewAudioOutFrame;

        #endregion

        #region constructor & destructor

        /// <summary>
        /// Default Constructor of Sound Class
        /// </summary>
        public Sound()
        {
            //norvenix's IP camera send/recv audio data with 8000 resolution, 16 bits and 1 channel format
            DecodedFormat = new WaveFormat(8000, 16, 1);
            EncodedFormat = new WaveFormat(8000, 16, 1);
            
            //dequeue timer. audio decode queue.
            Decode_Queue = new buffer_queue(160, 16000,true);
            //dequeue timer. audio encode queue.
            Encode_Queue = new buffer_queue(640, 64000, false);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Init function for preparing receive audio data from Norvenix IP camera,
        /// and sending audio data to Norvenix IP Camera.
        /// </summary>
        public void Init()
        {
            //Close ends the queues: made again here
            if (Decode_Queue == null)
            {
                // At 8000 Hz, 16 bits and one channel, 160 bytes is 10 ms and 16000 bytes is one
                // second.
                Decode_Queue = new buffer_queue(160, 16000, true);
            }

            if (Encode_Queue == null)
            {
                // 640 bytes is 40 ms at 16000 bytes per second (8000 x 2 x 0.04), the same as
                // waveIn's 40 ms buffer. 64000 bytes is four seconds.
                Encode_Queue = new buffer_queue(640, 64000, false);
            }

            if (bufferedWaveProvider == null)
            {
                bufferedWaveProvider = new BufferedWaveProvider(DecodedFormat);
            }

            if (waveOut == null)
            {
                waveOut = new DirectSoundOut();
                // The player is bound to this provider. Close nulls both, so they are always
                // rebuilt together.
                waveOut.Init(bufferedWaveProvider);
            }           
        }
        

        /// <summary>
        /// Exit function for finishing receive audio data, playing audio data.
        /// </summary>
        public void Close()
        {
            if (Decode_Queue != null)
            {
                Decode_Queue.Close();
                Decode_Queue = null;
            }

            if (Encode_Queue != null)
            {
                Encode_Queue.Close();
                Encode_Queue = null;
            }

            if (bufferedWaveProvider != null)
            {
                bufferedWaveProvider = null;
            }

            if (waveIn != null)
            {
                // Detach before stopping so Encode_Audio is not called for buffers that arrive
                // during shutdown.
                waveIn.DataAvailable -= new EventHandler<WaveInEventArgs>(Encode_Audio);
                waveIn.StopRecording();
                waveIn.Dispose();
                waveIn = null;
            }

            if (waveOut != null)
            {
                waveOut.Stop();
                waveOut.Dispose();
                waveOut = null;
            }
        }

        /// <summary>
        /// Function for starting play audio data.
        /// </summary>
        public void Play_Start(MyTcpClient Cam)
        {
            // Init must run before this, and again after Close, because Close nulls waveOut and
            // both queues. Each call adds the handlers again, so pair every Play_Start with one
            // Play_Stop.
            waveOut.Play();

            Decode_Queue.Start_Dequeue();
            Decode_Queue.Code_Update += new NewAudioFrameEventHandler(WaveOut_Update);

            // The camera is hooked up last, so the queue is already draining into the player when
            // the first frame arrives.
            Cam.NewAudioInFrame += new NewAudioFrameEventHandler(Decode_Audio);
        }

        /// <summary>
        /// Function for finishing play audio data.
        /// </summary>
        public void Play_Stop(MyTcpClient Cam)
        {
            // Unsubscribing with a new delegate instance works because delegates with the same
            // target and method are equal. The camera is detached first so no new frames enter a
            // queue that is stopping.
            Cam.NewAudioInFrame -= new NewAudioFrameEventHandler(Decode_Audio);
            Decode_Queue.Code_Update -= new NewAudioFrameEventHandler(WaveOut_Update);
            
            Decode_Queue.Stop_Dequeue();
            waveOut.Stop();
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// event function started from NewAudioInFrame.
        /// putting the frame into dequeue buffer.
        /// </summary>
        /// <param name="e">e.frame : a buffer of audio received from Norvenix's IP Camera.
        /// </param>
        private void Decode_Audio(NewAudioFrameEventArgs e)
        {
            Decode_Queue.Enqueue(e.frame, e.frame.Length);
        }


        /// <summary>
        /// function for starting.
        /// dequeue the Decode_Queue.
        /// </summary>
        /// <param name="e">e.frame : a buffer of audio. </param>
        private void WaveOut_Update(NewAudioFrameEventArgs e)
        {
            bufferedWaveProvider.AddSamples(e.frame, 0, e.frame.Length);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// function for starting talking from PC to Norvenix IP Camera with PC microphone.
        /// </summary>
        public void Talk_Start()
        {
            if (waveIn == null)
            {
                waveIn = new WaveIn();
                // At this format, 40 ms gives 640 bytes per DataAvailable.
                waveIn.BufferMilliseconds = 40;
                waveIn.DeviceNumber = 0;
                waveIn.WaveFormat = EncodedFormat;
            }

            Encode_Queue.Start_Dequeue();
            Encode_Queue.Code_Update += new NewAudioFrameEventHandler(WaveIn_Update);
            waveIn.DataAvailable += new EventHandler<WaveInEventArgs>(Encode_Audio);
            waveIn.StartRecording();
        }

        /// <summary>
        /// function for finishing talking from PC to Norvenix IP Camera.
        /// </summary>
        public void Talk_Stop()
        {
            if (waveIn != null)
            {
                waveIn.StopRecording();
                waveIn.DataAvailable -= new EventHandler<WaveInEventArgs>(Encode_Audio);
            }

            Encode_Queue.Code_Update -= new NewAudioFrameEventHandler(WaveIn_Update);

            Encode_Queue.Stop_Dequeue();
            if (waveIn != null)
            {
                waveIn.Dispose();
                // A disposed WaveIn is not reused, so Talk_Start creates a new one.
                waveIn = null;
            }
        }


        #endregion


        #region Private Methods

        /// <summary>
        /// function for receiving Event when PC'microphone got buffer.
        /// </summary>
        /// <param name="e">e.Buffer : binary data of a sound. the result of capturing.
        /// PCM format with 8KHz/16Bits/1Channel.</param>
        private void Encode_Audio(object sender, WaveInEventArgs e)
        {
            // BytesRecorded, not Buffer.Length, because the buffer can be longer than the captured
            // data.
            Encode_Queue.Enqueue(e.Buffer, e.BytesRecorded);
        }

        /// <summary>
        /// function for calling NewAudioOutFrame from dequeue function.
        /// </summary>
        private void WaveIn_Update(NewAudioFrameEventArgs e)
        {
            // The event is null when nothing is subscribed.
            if (NewAudioOutFrame != null)
            {
                NewAudioOutFrame(e);
            }
        }

        #endregion

    }

}
