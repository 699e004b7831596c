/*
 * Turns an audio stream, described by its file name and MIME type, into text.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.AI;

public interface IAudioTranscriptionClient
{
    Task<string> TranscribeAsync(string fileName, string mimeType, Stream audioStream, CancellationToken ct = default);
}
