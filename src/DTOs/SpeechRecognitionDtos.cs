using Microsoft.AspNetCore.Http;

namespace Code.DTOs;

/// <summary>
/// Form posted to api/SpeechRecognition/transcribe.
/// </summary>
public class SpeechRecognitionRequest
{
    /// <summary>
    /// Null when the form carries no file.
    /// </summary>
    public IFormFile? AudioFile { get; set; }

    /// <summary>
    /// Model file used when the form does not set ModelName.
    /// </summary>
    public string ModelName { get; set; } = "ggml-small.bin";
}

/// <summary>
/// Result of a transcription.
/// </summary>
public class SpeechRecognitionResponse
{
    public bool Success { get; set; }

    public string? Text { get; set; }

    public string? ErrorMessage { get; set; }

    public string? ModelUsed { get; set; }

    public long ProcessingTimeMs { get; set; }
}
