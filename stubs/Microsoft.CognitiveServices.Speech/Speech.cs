// Stand-in for the Microsoft.CognitiveServices.Speech package, which no package registry
// reachable here serves. The speech service can't be reached from here either, so this is a
// plain stand-in: configs keep what is set on them, the push stream takes the audio and drops
// it, start and stop complete, and a started recognizer reports through its Canceled event
// that no speech service is reachable. It never makes up recognized or translated text.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public enum ProfanityOption { Masked }

    public enum ServicePropertyChannel { UriQueryParameter }

    public enum OutputFormat { Detailed }

    public enum PropertyId
    {
        SpeechServiceConnection_InitialSilenceTimeoutMs,
        SpeechServiceConnection_EndSilenceTimeoutMs,
        Speech_SegmentationSilenceTimeoutMs,
        SpeechServiceResponse_RequestSentenceBoundary,
        SpeechServiceResponse_RequestWordLevelTimestamps,
        SpeechServiceConnection_EnableAudioLogging
    }

    /// <summary>
    /// This stub has only four reasons. The SDK's ResultReason also has others, such as NoMatch and
    /// Canceled, and numbers its members differently.
    /// </summary>
    public enum ResultReason { RecognizingSpeech, RecognizedSpeech, TranslatingSpeech, TranslatedSpeech }

    /// <summary>
    /// The SDK's CancellationErrorCode has many codes, for example AuthenticationFailure and
    /// ServiceTimeout; this stub can only report ConnectionFailure.
    /// </summary>
    public enum CancellationErrorCode { ConnectionFailure }

    public class SpeechConfig
    {
        protected readonly Dictionary<string, string> Settings = new Dictionary<string, string>();

        protected SpeechConfig(string subscriptionKey, string serviceAddress)
        {
            Settings["SubscriptionKey"] = subscriptionKey;
            ServiceAddress = serviceAddress;
        }

        internal string ServiceAddress { get; }
        public string SpeechRecognitionLanguage { get; set; }
        public OutputFormat OutputFormat { get; set; }

        public static SpeechConfig FromSubscription(string subscriptionKey, string region)
        {
            return new SpeechConfig(subscriptionKey, region);
        }

        public void SetProfanity(ProfanityOption profanity) => Settings["Profanity"] = profanity.ToString();
        public void EnableDictation() => Settings["Dictation"] = "true";
        public void SetServiceProperty(string name, string value, ServicePropertyChannel channel) => Settings[name] = value;
        public void SetProperty(PropertyId id, string value) => Settings[id.ToString()] = value;
    }

    /// <summary>Only a service could detect the language, so it keeps nothing.</summary>
    public class AutoDetectSourceLanguageConfig
    {
        public static AutoDetectSourceLanguageConfig FromLanguages(string[] languages) => new AutoDetectSourceLanguageConfig();
        public static AutoDetectSourceLanguageConfig FromOpenRange() => new AutoDetectSourceLanguageConfig();
    }

    public class SpeechRecognitionResult
    {
        public ResultReason Reason { get; }
        public string Text { get; }
    }

    public class SpeechRecognitionEventArgs : EventArgs
    {
        public SpeechRecognitionResult Result { get; }
    }

    /// <summary>
    /// Unlike the SDK's class, this one has no Reason property to tell an error from the end of the
    /// stream.
    /// </summary>
    public class SpeechRecognitionCanceledEventArgs : EventArgs
    {
        public CancellationErrorCode ErrorCode { get; internal set; }
        public string ErrorDetails { get; internal set; }
    }

    /// <summary>
    /// What both recognizers share: starting only reports, on another thread, that the service
    /// at the config's address can't be reached.
    /// </summary>
    public abstract class Recognizer : IDisposable
    {
        private readonly SpeechConfig _config;

        protected Recognizer(SpeechConfig config)
        {
            _config = config;
        }

        protected abstract void OnNoService(CancellationErrorCode errorCode, string errorDetails);

        public Task StartContinuousRecognitionAsync()
        {
            _ = Task.Run(() => OnNoService(CancellationErrorCode.ConnectionFailure,
                $"No speech service is reachable from this build (service {_config.ServiceAddress})."));
            return Task.CompletedTask;
        }

        public Task StopContinuousRecognitionAsync() => Task.CompletedTask;

        /// <summary>
        /// Frees nothing in this stub, while the SDK recognizer releases its native resources when
        /// disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SpeechRecognizer : Recognizer
    {
        public SpeechRecognizer(SpeechConfig config, AudioConfig audioConfig) : base(config)
        {
        }

#pragma warning disable CS0067 // no service, so nothing is ever recognized
        public event EventHandler<SpeechRecognitionEventArgs> Recognizing;
        public event EventHandler<SpeechRecognitionEventArgs> Recognized;
#pragma warning restore CS0067
        public event EventHandler<SpeechRecognitionCanceledEventArgs> Canceled;

        protected override void OnNoService(CancellationErrorCode errorCode, string errorDetails)
        {
            Canceled?.Invoke(this, new SpeechRecognitionCanceledEventArgs { ErrorCode = errorCode, ErrorDetails = errorDetails });
        }
    }
}

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public class AudioStreamFormat
    {
        /// <summary>
        /// The sample rate, bit depth and channel count are dropped here, while the SDK format
        /// records them for the stream.
        /// </summary>
        public static AudioStreamFormat GetWaveFormatPCM(uint samplesPerSecond, byte bitsPerSample, byte channels) => new AudioStreamFormat();
    }

    public class AudioInputStream : IDisposable
    {
        public static PushAudioInputStream CreatePushStream(AudioStreamFormat format) => new PushAudioInputStream();

        public void Dispose()
        {
        }
    }

    public class PushAudioInputStream : AudioInputStream
    {
        /// <summary>Takes the audio; with no service to send it to, it goes no further.</summary>
        public void Write(byte[] dataBuffer, int size)
        {
        }
    }

    public class AudioConfig : IDisposable
    {
        public static AudioConfig FromStreamInput(AudioInputStream audioStream) => new AudioConfig();

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.CognitiveServices.Speech.Translation
{
    using System.Collections.ObjectModel;

    public class SpeechTranslationConfig : SpeechConfig
    {
        private readonly List<string> _targetLanguages = new List<string>();

        private SpeechTranslationConfig(string subscriptionKey, string serviceAddress) : base(subscriptionKey, serviceAddress)
        {
        }

        internal IReadOnlyList<string> TargetLanguages => _targetLanguages;

        public static new SpeechTranslationConfig FromSubscription(string subscriptionKey, string region)
        {
            return new SpeechTranslationConfig(subscriptionKey, region);
        }

        public static SpeechTranslationConfig FromEndpoint(Uri endpoint, string subscriptionKey)
        {
            return new SpeechTranslationConfig(subscriptionKey, endpoint.ToString());
        }

        public void AddTargetLanguage(string language) => _targetLanguages.Add(language);
    }

    public class TranslationRecognitionResult
    {
        public ResultReason Reason { get; }
        public string Text { get; }
        public IReadOnlyDictionary<string, string> Translations { get; }
    }

    public class TranslationRecognitionEventArgs : EventArgs
    {
        public TranslationRecognitionResult Result { get; }
    }

    public class TranslationRecognitionCanceledEventArgs : EventArgs
    {
        public CancellationErrorCode ErrorCode { get; internal set; }
        public string ErrorDetails { get; internal set; }
    }

    public class TranslationRecognizer : Recognizer
    {
        private readonly List<string> _targetLanguages;

        public TranslationRecognizer(SpeechTranslationConfig config, AudioConfig audioConfig) : this(config, null, audioConfig)
        {
        }

        /// <summary>
        /// Both the auto-detect config and the audio config are ignored here, while the SDK
        /// recognizer reads its audio through the AudioConfig.
        /// </summary>
        public TranslationRecognizer(SpeechTranslationConfig config, AutoDetectSourceLanguageConfig autoDetectConfig, AudioConfig audioConfig) : base(config)
        {
            _targetLanguages = new List<string>(config.TargetLanguages);
        }

        public ReadOnlyCollection<string> TargetLanguages => _targetLanguages.AsReadOnly();

#pragma warning disable CS0067 // no service, so nothing is ever recognized
        public event EventHandler<TranslationRecognitionEventArgs> Recognizing;
        public event EventHandler<TranslationRecognitionEventArgs> Recognized;
#pragma warning restore CS0067
        public event EventHandler<TranslationRecognitionCanceledEventArgs> Canceled;

        public void AddTargetLanguage(string language) => _targetLanguages.Add(language);

        public void RemoveTargetLanguage(string language) => _targetLanguages.Remove(language);

        protected override void OnNoService(CancellationErrorCode errorCode, string errorDetails)
        {
            Canceled?.Invoke(this, new TranslationRecognitionCanceledEventArgs { ErrorCode = errorCode, ErrorDetails = errorDetails });
        }
    }
}
