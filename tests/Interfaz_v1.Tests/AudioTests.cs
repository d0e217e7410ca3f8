/*
 * Checks ZalroTor's audio path with a 440 Hz tone of 8 kHz 16-bit mono PCM. The codec tests push
 * the tone through an encoding buffer_queue and then a decoding one, checking frame sizes and how
 * close the result is, and pin the nibble order with a one-byte decode. The listening and talking
 * tests run NorvenixCamera.exe, connect a MyTcpClient to it and drive Sound. Listening compares
 * the received ADPCM frames byte for byte with the file the camera sends, and compares Sound's
 * private decoded buffer with the tone. Talking feeds 640-byte buffers to Sound's private
 * Encode_Audio, then decodes what the camera appended to its file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NAudio.Wave;
using Xunit;
using ZalroTor;
using ZalroTor.Events;

namespace Interfaz_v1.Tests
{
    /// <summary>
    /// ZalroTor's audio: the ADPCM codec behind buffer_queue, listening to and talking through the camera.
    /// </summary>
    public class AudioTests
    {
        #region > Tone

        // 8 kHz, 16 bits, mono: 440 Hz
        private static byte[] Tone(int samples)
        {
            // Two bytes a sample, low byte first, the layout Adpcm_code reads and writes.
            byte[] pcm = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
            {
                // For example, i = 1 gives 8000 · sin(0.3456) ≈ 2709.9, which the cast truncates
                // to 2709; with an amplitude of 8000 the value never nears the limits of short.
                short sample = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000.0));
                pcm[2 * i] = (byte)sample;
                pcm[2 * i + 1] = (byte)(sample >> 8);
            }
            return pcm;
        }

        // Largest difference past the first 32 samples, while the codec's step grows from 7
        private static void Close_to(byte[] expected, byte[] actual)
        {
            // The lower bound asks for at least five 640-byte frames (1600 samples). The upper
            // bound keeps every index in range of expected below.
            Assert.True(actual.Length >= 640 * 5 && actual.Length <= expected.Length, "PCM bytes: " + actual.Length);
            int error = 0;
            // Counts from sample 32 (byte 64) and compares sample by sample as Int16; the 1200
            // limit is 15% of the tone's amplitude.
            for (int i = 32; i < actual.Length / 2; i++)
                error = Math.Max(error, Math.Abs(BitConverter.ToInt16(expected, 2 * i) - BitConverter.ToInt16(actual, 2 * i)));
            Assert.True(error < 1200, "largest difference " + error);
        }

        private static MyTcpClient Connected_camera()
        {
            // These are the user and password passed to NorvenixCamera.exe in both camera tests,
            // and its verify step compares against them.
            MyTcpClient camera = new MyTcpClient("admin", "1234");
            camera.Search();
            camera.Oprt_Init();
            Assert.True(camera.IsOperating);
            return camera;
        }

        #endregion

        #region > Codec

        // Frames one at a time through a queue, as Sound feeds it
        private static List<byte[]> Through(buffer_queue queue, byte[] data, int frame)
        {
            // TryTake with a 5000 ms timeout waits for the handler's frame, so a frame that never
            // comes fails the assert instead of hanging the test.
            BlockingCollection<byte[]> output = new BlockingCollection<byte[]>();
            NewAudioFrameEventHandler handler = e => output.Add(e.frame);
            queue.Code_Update += handler;
            queue.Start_Dequeue();

            List<byte[]> frames = new List<byte[]>();
            try
            {
                for (int offset = 0; offset < data.Length; offset += frame)
                {
                    // Each chunk is one whole frame here, because both inputs (3200 and 800 bytes)
                    // are exact multiples of their frame size.
                    queue.Enqueue(data.Skip(offset).Take(frame).ToArray(), frame);
                    byte[] coded;
                    Assert.True(output.TryTake(out coded, 5000));
                    frames.Add(coded);
                }
            }
            finally
            {
                // The dequeue thread is a foreground thread
                queue.Stop_Dequeue();
                // The encode queue is run again later, so the old handler must not keep feeding a
                // collection nobody reads.
                queue.Code_Update -= handler;
            }
            return frames;
        }

        [Fact]
        public void A_tone_through_the_encode_and_decode_queues_comes_back_close_frame_after_frame()
        {
            // 1600 samples are 3200 bytes, five 640-byte frames of 320 samples (40 ms each); at
            // 4:1 each should encode to 160 bytes.
            byte[] tone = Tone(320 * 5);
            buffer_queue encode = new buffer_queue(640, 64000, false);

            List<byte[]> adpcm = Through(encode, tone, 640);
            Assert.All(adpcm, frame => Assert.Equal(160, frame.Length));

            // The five 160-byte ADPCM frames joined make 800 bytes, which decode back to five
            // 640-byte PCM frames.
            List<byte[]> pcm = Through(new buffer_queue(160, 16000, true), adpcm.SelectMany(f => f).ToArray(), 160);
            Assert.All(pcm, frame => Assert.Equal(640, frame.Length));
            Close_to(tone, pcm.SelectMany(f => f).ToArray());

            // Start_Dequeue resets the predictor and step index
            Assert.Equal(adpcm[0], Through(encode, tone.Take(640).ToArray(), 640)[0]);
        }

        [Fact]
        public void The_first_sample_of_a_byte_is_in_its_high_nibble()
        {
            // 7 from rest: 7 + 3 + 1 = 11, step index 8 (step 16); then 0: + 16 / 8 = 13
            Assert.Equal(new byte[] { 11, 0, 13, 0 }, new Adpcm_code(true).Code(new byte[] { 0x70 }, 1));
        }

        #endregion

        #region > Listening & Talking

        [Fact]
        public void Listening_brings_the_cameras_frames_whole_and_decodes_them_into_the_sound_buffer()
        {
            // Two seconds are 16000 samples (32000 bytes), encoded in one call to 8000 ADPCM bytes
            // and written as the file named after --audio.
            byte[] tone = Tone(8000 * 2);
            byte[] adpcm = new Adpcm_code(false).Code(tone, tone.Length);
            File.WriteAllBytes(Path.Combine(StandIn.Folder, "tone.adpcm"), adpcm);

            using (StandIn stand_in = new StandIn("NorvenixCamera.exe", "admin 1234 --audio tone.adpcm"))
            {
                MyTcpClient camera = Connected_camera();
                Sound sound = new Sound();
                try
                {
                    List<byte[]> frames = new List<byte[]>();
                    // The list is locked both here and where it is checked, since the event may be
                    // raised on another thread.
                    camera.NewAudioInFrame += e => { lock (frames) frames.Add(e.frame); };

                    // Listening again after a Close
                    sound.Init();
                    sound.Close();
                    sound.Init();
                    sound.Play_Start(camera);
                    camera.AudioIn_Init();
                    camera.Str_Init(camera.Id);
                    // The camera sends one 160-byte frame every 40 ms, about 25 in a second, fewer
                    // than the 50 in the file before it wraps. So frame i must equal file bytes
                    // 160·i onward.
                    Thread.Sleep(1000);
                    camera.AudioIn_Stop();
                    sound.Play_Stop(camera);
                    stand_in.Printed("camera: audio start", "camera: stream", "camera: audio end");

                    lock (frames)
                    {
                        Assert.True(frames.Count >= 5, "frames: " + frames.Count);
                        for (int i = 0; i < frames.Count; i++)
                            Assert.Equal(adpcm.Skip(160 * i).Take(160), frames[i]);
                    }

                    BufferedWaveProvider buffer = (BufferedWaveProvider)typeof(Sound)
                        .GetField("bufferedWaveProvider", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sound);
                    // Reading every buffered byte gives the PCM that Sound decoded; Close_to needs
                    // 3200 to 32000 bytes of it.
                    byte[] pcm = new byte[buffer.BufferedBytes];
                    buffer.Read(pcm, 0, pcm.Length);
                    Close_to(tone, pcm);
                }
                finally
                {
                    Close(camera, sound);
                }
            }
        }

        [Fact]
        public void Talking_sends_the_encoded_pcm_to_the_camera()
        {
            string talk = Path.Combine(StandIn.Folder, "talk.adpcm");
            // The camera appends each talk packet, so output from an earlier run would remain in
            // the file.
            File.Delete(talk);
            // 3200 samples are 6400 bytes, ten 640-byte buffers, expected to reach the camera as
            // 1600 ADPCM bytes.
            byte[] tone = Tone(320 * 10);

            using (StandIn stand_in = new StandIn("NorvenixCamera.exe", "admin 1234 --talk talk.adpcm"))
            {
                MyTcpClient camera = Connected_camera();
                Sound sound = new Sound();
                try
                {
                    // Talking again after a Close
                    sound.Init();
                    sound.Close();
                    sound.Init();
                    camera.AudioOut_Init(sound);
                    camera.Str_Init(camera.Id);
                    try
                    {
                        sound.Talk_Start();
                    }
                    catch (DllNotFoundException)
                    {
                        // winmm: no microphone records here
                    }

                    // The buffers that the microphone would deliver
                    MethodInfo recorded = typeof(Sound).GetMethod("Encode_Audio", BindingFlags.Instance | BindingFlags.NonPublic);
                    for (int offset = 0; offset < tone.Length; offset += 640)
                    {
                        recorded.Invoke(sound, new object[] { null, new WaveInEventArgs(tone.Skip(offset).Take(640).ToArray(), 640) });
                        // 640 bytes are 320 samples, 40 ms at 8 kHz, the pace of a real
                        // microphone.
                        Thread.Sleep(40);
                    }
                    // Polls for up to 50 × 100 ms = 5 s, until the file holds the 1600 bytes.
                    for (int i = 0; i < 50 && (!File.Exists(talk) || new FileInfo(talk).Length < tone.Length / 4); i++)
                        Thread.Sleep(100);

                    sound.Talk_Stop();
                    camera.AudioOut_Stop(sound);
                    stand_in.Printed("camera: talk start", "camera: stream", "camera: talk end");

                    byte[] adpcm = File.ReadAllBytes(talk);
                    Assert.Equal(tone.Length / 4, adpcm.Length);
                    // A fresh decoder starts from rest, so this matches only if the talk encoder
                    // also began from rest.
                    Close_to(tone, new Adpcm_code(true).Code(adpcm, adpcm.Length));
                }
                finally
                {
                    Close(camera, sound);
                }
            }
        }

        // Sound's dequeue threads are foreground threads; the stream read loops while its socket is open
        private static void Close(MyTcpClient camera, Sound sound)
        {
            sound.Close();
            camera.Str_Close();
            camera.Oprt_Close();
        }

        #endregion
    }
}
