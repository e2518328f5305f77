// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// the WAV files of pjmedia's file player and recorder: reads PCM 16-bit, A-law and u-law files into 16-bit mono samples at
// the bridge's clock rate, and writes 16-bit mono PCM files.
using System;
using System.IO;
using System.Text;

namespace pjsip
{
    /// <summary>
    /// Parses a RIFF/WAVE file chunk by chunk, using the last fmt chunk seen before the first data
    /// chunk, and converts 16-bit PCM, A-law or u-law samples to 16-bit values. Resampling to
    /// clockRate takes the nearest earlier source frame with no filtering, and only each frame's
    /// first channel is kept. Writing takes three calls in order: Create writes a 44-byte header
    /// with placeholder sizes, Write appends samples, and Finish patches both sizes from the file
    /// length and closes the stream.
    /// </summary>
    internal static class WavFile
    {
        internal static short[] Read(string fileName, uint clockRate)
        {
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
            {
                if (Id(reader) != "RIFF" || reader.ReadInt32() < 0 || Id(reader) != "WAVE")
                {
                    throw new InvalidDataException("pjmedia: " + fileName + " is not a WAVE file");
                }

                int format = 0, channels = 1, rate = 0, bits = 0;
                byte[] data = null;
                while (data == null && reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string id = Id(reader);
                    long size = reader.ReadUInt32();
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        format = reader.ReadInt16();
                        channels = reader.ReadInt16();
                        rate = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bits = reader.ReadInt16();
                    }
                    else if (id == "data")
                    {
                        data = reader.ReadBytes((int)Math.Min(size, reader.BaseStream.Length - reader.BaseStream.Position));
                    }

                    reader.BaseStream.Position = Math.Min(next, reader.BaseStream.Length);
                }

                bool pcm16 = format == 1 && bits == 16;
                if (data == null || rate <= 0 || channels <= 0 || !(pcm16 || format == 6 || format == 7))
                {
                    throw new NotSupportedException("pjmedia: " + fileName + " is not a 16-bit PCM, A-law or u-law WAVE file");
                }

                int frameBytes = channels * (pcm16 ? 2 : 1);
                long count = data.Length / frameBytes;
                var samples = new short[count * clockRate / rate];
                for (long i = 0; i < samples.Length; i++)
                {
                    int at = (int)(i * rate / clockRate) * frameBytes;
                    samples[i] = pcm16 ? BitConverter.ToInt16(data, at) : format == 6 ? ALaw(data[at]) : ULaw(data[at]);
                }

                return samples;
            }
        }

        /// <summary>Creates the file with its header; Finish writes the sizes once the samples are written.</summary>
        internal static FileStream Create(string fileName, uint clockRate)
        {
            var file = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            var writer = new BinaryWriter(file);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write((int)clockRate);
            writer.Write((int)clockRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(0);
            writer.Flush();
            return file;
        }

        internal static void Write(FileStream file, short[] samples)
        {
            var bytes = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            file.Write(bytes, 0, bytes.Length);
        }

        internal static void Finish(FileStream file)
        {
            long dataBytes = file.Length - 44;
            var writer = new BinaryWriter(file);
            file.Position = 4;
            writer.Write((int)(36 + dataBytes));
            file.Position = 40;
            writer.Write((int)dataBytes);
            writer.Flush();
            file.Dispose();
        }

        private static string Id(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        private static short ULaw(byte value)
        {
            int u = ~value;
            int magnitude = ((((u & 0x0F) << 3) + 0x84) << ((u & 0x70) >> 4)) - 0x84;
            return (short)((u & 0x80) != 0 ? -magnitude : magnitude);
        }

        private static short ALaw(byte value)
        {
            int a = value ^ 0x55;
            int magnitude = (a & 0x0F) << 4;
            int segment = (a & 0x70) >> 4;
            magnitude += segment == 0 ? 8 : 0x108;
            if (segment > 1)
            {
                magnitude <<= segment - 1;
            }

            return (short)((a & 0x80) != 0 ? magnitude : -magnitude);
        }
    }
}
