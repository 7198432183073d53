// Stand-ins for the image (StableDiffusion), speech-to-text (Whisper) and text-to-speech (Piper)
// backends: native runtimes and voice/model files that can't be had here. The contract asks only
// for their configuration, which they keep.
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;

namespace Elvitia.Inference.StableDiffusion
{
    public sealed class StableDiffusionImageBackend : IImageGenerationBackend
    {
    }
}

namespace Elvitia.Inference.Whisper
{
    public sealed class WhisperSpeechToTextBackend : ISpeechToTextBackend
    {
        public BackendConfiguration? Configuration { get; private set; }

        public Task ConfigureAsync(BackendConfiguration config)
        {
            Configuration = config;
            return Task.CompletedTask;
        }
    }
}

namespace Elvitia.Inference.Piper
{
    public sealed class PiperTextToSpeechBackend : ITextToSpeechBackend
    {
        public BackendConfiguration? Configuration { get; private set; }

        public Task ConfigureAsync(BackendConfiguration config)
        {
            Configuration = config;
            return Task.CompletedTask;
        }
    }
}
