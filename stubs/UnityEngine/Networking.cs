// Stand-in for UnityEngine.Networking: web requests served from local files (file URIs only; there is no
// network), with an audio-clip download handler that reads the sizes from WAV and Ogg Vorbis headers.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public Uri uri { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        internal UnityWebRequest(Uri uri, DownloadHandler downloadHandler)
        {
            this.uri = uri;
            this.downloadHandler = downloadHandler;
        }

        // Reads the file at once, so the operation is already done (a coroutine yielding it resumes next frame).
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (!uri.IsFile) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else
            {
                byte[] data = null;
                try { data = File.ReadAllBytes(uri.LocalPath); }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    result = Result.ConnectionError;
                    error = "Cannot connect to destination host: " + exception.Message;
                }
                if (data != null)
                {
                    try { downloadHandler?.Receive(data, Path.GetFileNameWithoutExtension(uri.LocalPath)); result = Result.Success; }
                    catch (InvalidDataException exception) { result = Result.DataProcessingError; error = exception.Message; }
                }
            }
            return new UnityWebRequestAsyncOperation(this);
        }

        // Drops the handler and what it downloaded; a clip already taken stays valid.
        public void Dispose() => downloadHandler = null;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
            isDone = request.result != UnityWebRequest.Result.InProgress;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }

    public abstract class DownloadHandler
    {
        // Takes the downloaded bytes; throws InvalidDataException when they cannot be decoded.
        internal abstract void Receive(byte[] data, string name);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType type;
        private AudioClip clip;
        public bool streamAudio { get; set; }

        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) => type = audioType;

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;

        /// <summary>
        /// Only WAV and Ogg Vorbis are read; any other type, such as MPEG or AIFF, which Unity
        /// decodes, throws here and so the request ends with a data processing error.
        /// </summary>
        internal override void Receive(byte[] data, string name)
        {
            (int samples, int channels, int frequency) = type switch
            {
                AudioType.WAV => Wav(data),
                AudioType.OGGVORBIS => Ogg(data),
                _ => throw new InvalidDataException("Unsupported audio type " + type),
            };
            // Only the header sizes reach the clip; the sample bytes are not passed on, whereas
            // Unity decodes the audio into the clip.
            clip = AudioClip.Create(name, samples, channels, frequency, streamAudio);
        }

        // RIFF chunks: "fmt " gives channels, rate and bits per sample; "data" gives the sample bytes.
        private static (int, int, int) Wav(byte[] d)
        {
            if (d.Length < 12 || Ascii(d, 0) != "RIFF" || Ascii(d, 8) != "WAVE") throw new InvalidDataException("Not a RIFF WAVE file.");
            int channels = 0, frequency = 0, bits = 0, at = 12;
            while (at + 8 <= d.Length)
            {
                string id = Ascii(d, at);
                int size = BitConverter.ToInt32(d, at + 4);
                if (id == "fmt " && at + 24 <= d.Length)
                {
                    channels = BitConverter.ToInt16(d, at + 10);
                    frequency = BitConverter.ToInt32(d, at + 12);
                    bits = BitConverter.ToInt16(d, at + 22);
                }
                else if (id == "data" && channels > 0 && bits >= 8)
                    return (Math.Min(size, d.Length - at - 8) / (channels * (bits / 8)), channels, frequency);
                at += 8 + size + (size & 1);
            }
            throw new InvalidDataException("WAV file without fmt and data chunks.");
        }

        // The Vorbis identification header gives channels and rate; the last page's granule position is the sample count.
        private static (int, int, int) Ogg(byte[] d)
        {
            int header = Find(d, "\u0001vorbis", 0);
            if (Find(d, "OggS", 0) != 0 || header < 0 || header + 16 > d.Length) throw new InvalidDataException("Not an Ogg Vorbis file.");
            long granule = 0;
            for (int at = 0; at >= 0 && at + 14 <= d.Length; at = Find(d, "OggS", at + 4)) granule = Math.Max(granule, BitConverter.ToInt64(d, at + 6));
            return ((int)granule, d[header + 11], BitConverter.ToInt32(d, header + 12));
        }

        private static string Ascii(byte[] d, int at) => Encoding.ASCII.GetString(d, at, 4);

        private static int Find(byte[] d, string pattern, int from)
        {
            byte[] p = Encoding.ASCII.GetBytes(pattern);
            return new ReadOnlySpan<byte>(d, from, d.Length - from).IndexOf(p) is int i && i >= 0 ? from + i : -1;
        }
    }
}
