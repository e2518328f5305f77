/*
 * Converts stored MP3 media to 16-bit PCM WAV and looks up custom media records by guid in the
 * database. Both run through the controller instance that CContext.Controllers.MediaFiles exposes.
 * ConvertFile decodes every MP3 frame into an in-memory PCM buffer first, because the WAV header
 * must state the data length before the samples are written. It writes the output file beside the
 * source, overwriting any file with that name.
 */
using System;
using System.IO;
using System.Linq;
using NLayer;
using TWS_Constants;
using TWS_Database;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            /// <summary>
            /// Created once, when the class is first used, and shared by every caller afterwards.
            /// </summary>
            public static CMediaFilesController MediaFiles { get; } = new CMediaFilesController();
        }
    }

    /// <summary>The custom media files (messages the rules play).</summary>
    public class CMediaFilesController
    {
        /// <summary>The media file of that guid as stored.</summary>
        public CResult<CCustomMediaFiles> GetMediaInfo(string mediaFileGuid)
        {
            // Matches on Guid only; when no record matches, FirstOrDefault gives null.
            CCustomMediaFiles media = CContext.Database.Queryable<CCustomMediaFiles>().FirstOrDefault(m => m.Guid == mediaFileGuid);
            // A missing file is not an exception: the result carries no value and an error message
            // that names the guid asked for.
            return media != null ? new CResult<CCustomMediaFiles> { Result = media } : new CResult<CCustomMediaFiles> { ErrorMessage = "No media file " + mediaFileGuid };
        }

        /// <summary>Converts an MP3 file to the type asked (WaveFile: 16-bit PCM WAV at the file's own rate and channels),
        /// written beside it under the same name; returns the new file's path.</summary>
        public string ConvertFile(string path, EMediaFileType fileType)
        {
            switch (fileType)
            {
                case EMediaFileType.WaveFile:
                    // For example, "msg/hello.mp3" becomes "msg/hello.wav"; File.Create truncates
                    // a file that is already there.
                    string wave = Path.ChangeExtension(path, ".wav");
                    using (var mpeg = new MpegFile(path))
                    using (var writer = new BinaryWriter(File.Create(wave)))
                    {
                        // ReadSamples fills up to 4096 floats per call and returns how many it
                        // wrote; 0 ends the loop.
                        var samples = new float[4096];
                        // Holds the whole decoded audio, so memory use grows with the length of
                        // the file.
                        var pcm = new MemoryStream();
                        int count;
                        while ((count = mpeg.ReadSamples(samples, 0, samples.Length)) > 0)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                // The clamp keeps the product within the short range; for example,
                                // 0.5 gives 16383 (0.5 × 32767 truncated) and 1.2 gives 32767.
                                short sample = (short)(Math.Max(-1f, Math.Min(1f, samples[i])) * short.MaxValue);
                                // Low byte first, then high byte: WAV stores samples
                                // little-endian.
                                pcm.WriteByte((byte)sample);
                                pcm.WriteByte((byte)(sample >> 8));
                            }
                        }

                        int channels = mpeg.Channels;
                        writer.Write("RIFF".ToCharArray());
                        // RIFF size is the file length minus 8: the 4-byte "WAVE" tag, the 24-byte
                        // fmt chunk and the 8-byte data chunk header make 36, plus the data
                        // length.
                        writer.Write(36 + (int)pcm.Length);
                        writer.Write("WAVEfmt ".ToCharArray());
                        // fmt chunk length 16, then audio format 1, which means uncompressed PCM.
                        writer.Write(16);
                        writer.Write((short)1);
                        writer.Write((short)channels);
                        writer.Write(mpeg.SampleRate);
                        // Byte rate is rate × channels × 2 bytes; for example, 44100 Hz stereo
                        // gives 176400, with a block alignment of 4.
                        writer.Write(mpeg.SampleRate * channels * 2);
                        writer.Write((short)(channels * 2));
                        writer.Write((short)16);
                        writer.Write("data".ToCharArray());
                        writer.Write((int)pcm.Length);
                        // Appends the buffered samples after the 44-byte header; the using blocks
                        // then flush and close both files.
                        pcm.WriteTo(writer.BaseStream);
                    }

                    return wave;
                default:
                    throw new NotSupportedException("Conversion to " + fileType);
            }
        }
    }
}
