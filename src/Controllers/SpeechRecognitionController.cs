/*
 * Accepts an uploaded audio file and turns it into text through the injected
 * SpeechRecognitionService, which does all of the work. The transcribe endpoint runs its steps in
 * a fixed order: it validates the upload, converts WebM to WAV, makes sure the requested Whisper
 * model is present, then transcribes. It wraps every outcome in a SpeechRecognitionResponse that
 * carries the elapsed time. Two more endpoints report whether a model file exists and how large it
 * is, or download it. The controller keeps no state of its own beyond the service and the logger.
 */
using Code.Data;
using Code.Data.NHibernate;
using Code.DTOs;
using Code.Services;
using GitignoreParserNet;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;

namespace Code.Controllers;

[ApiController]
[Route("api/[controller]")]
public class SpeechRecognitionController : ControllerBase
{
    private readonly ILogger<SpeechRecognitionController> _logger;
    private readonly SpeechRecognitionService _speechRecognitionService;

    public SpeechRecognitionController(
        SpeechRecognitionService speechRecognitionService,
        ILogger<SpeechRecognitionController> logger)
    {
        _speechRecognitionService = speechRecognitionService;
        _logger = logger;
    }

    [HttpPost("transcribe")]
    public async Task<ActionResult<SpeechRecognitionResponse>> TranscribeAudio([FromForm] SpeechRecognitionRequest request)
    {
        // Started before validation, so ProcessingTimeMs covers conversion, any model download and
        // the transcription itself; every exit after this point stops it first.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // A zero-length upload is rejected the same way as a missing one, with a 400 response.
            if (request.AudioFile == null || request.AudioFile.Length == 0)
            {
                return BadRequest(new SpeechRecognitionResponse
                {
                    Success = false,
                    ErrorMessage = "No audio file provided".Translate()
                });
            }

            _logger.LogInformation("Received audio file: {FileName}, Size: {Size} bytes",
                request.AudioFile.FileName, request.AudioFile.Length);

            // Get audio stream from uploaded file
            await using var audioStream = request.AudioFile.OpenReadStream();

            // Convert WebM to WAV if needed
            Stream processedStream = audioStream;
            // Only the client-supplied file name decides whether conversion happens, not the
            // content. It is lowercased so "clip.WEBM" also matches, and any other extension
            // passes the original stream through unchanged.
            var fileExtension = Path.GetExtension(request.AudioFile.FileName).ToLowerInvariant();

            if (fileExtension == ".webm")
            {
                _logger.LogInformation("Converting WebM to WAV format");
                var wavStream = await _speechRecognitionService.ConvertWebMToWavStreamAsync(audioStream);
                // The service signals a failed conversion by returning null, which becomes a 400
                // response rather than an exception.
                if (wavStream == null)
                {
                    return BadRequest(new SpeechRecognitionResponse
                    {
                        Success = false,
                        ErrorMessage = "Failed to convert WebM audio to WAV format".Translate()
                    });
                }
                // From here on transcription reads the converted WAV stream instead of the upload.
                processedStream = wavStream;
            }

            // Ensure model is downloaded if needed
            var modelAvailable = await _speechRecognitionService.EnsureModelDownloadedAsync(request.ModelName);
            // A false result means the model could not be made available; the requested name is
            // put into the {modelName} placeholder of the error text.
            if (!modelAvailable)
            {
                return BadRequest(new SpeechRecognitionResponse
                {
                    Success = false,
                    ErrorMessage = "Failed to download Whisper model: {modelName}".Translate(null, new Dictionary<string, string> { ["modelName"] = request.ModelName })
                });
            }

            // Perform transcription
            var transcription = await _speechRecognitionService.TranscribeAudioAsync(
                processedStream,
                request.ModelName);

            // Stopped before the blank-result check, so the success and the no-speech responses
            // report the same timing.
            stopwatch.Stop();

            // Filter out Whisper placeholder results
            if (string.IsNullOrWhiteSpace(transcription) || transcription.Contains("[BLANK_AUDIO]") || transcription.Contains("BLANK_AUDIO"))
            {
                // No speech still returns HTTP 200, so clients must check Success rather than the
                // status code.
                return Ok(new SpeechRecognitionResponse
                {
                    Success = false,
                    ErrorMessage = "No speech detected in the audio".Translate(),
                    ModelUsed = request.ModelName,
                    ProcessingTimeMs = stopwatch.ElapsedMilliseconds
                });
            }

            return Ok(new SpeechRecognitionResponse
            {
                Success = true,
                Text = transcription,
                ModelUsed = request.ModelName,
                ProcessingTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Error during speech transcription");

            // Any exception from conversion, download or transcription ends here as a 500; the
            // details are only logged, never returned.
            return StatusCode(500, new SpeechRecognitionResponse
            {
                Success = false,
                ErrorMessage = "Internal server error during speech transcription".Translate(),
                ProcessingTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
    }

    [HttpGet("models/status")]
    public ActionResult<object> GetModelStatus([FromQuery] string modelName = "ggml-small.bin")
    {
        // Ensure consistent model naming - add ggml- prefix if needed
        if (!modelName.StartsWith("ggml-") || !modelName.EndsWith(".bin"))
        {
            // Strips every "ggml-" and ".bin" occurrence and rebuilds the name, so "small" and
            // "ggml-small" both become "ggml-small.bin".
            var baseModelName = modelName.Replace("ggml-", "").Replace(".bin", "");
            modelName = $"ggml-{baseModelName}.bin";
        }

        var isAvailable = _speechRecognitionService.IsModelAvailable(modelName);
        var modelSize = _speechRecognitionService.GetModelSize(modelName);

        // SizeInMB divides the byte count by 1,048,576; for example, 2,097,152 bytes gives 2.0.
        // SupportedFormats is a fixed list and does not come from the service.
        return Ok(new
        {
            ModelName = modelName,
            IsAvailable = isAvailable,
            SizeInBytes = modelSize,
            SizeInMB = modelSize / (1024.0 * 1024.0),
            SupportedFormats = new[] { "webm", "wav", "mp3", "ogg" }
        });
    }

    /// <summary>
    /// Unlike the status endpoint, this does not normalize the name; a null name falls back to
    /// "ggml-small.bin". With forceRedownload false, an existing model is kept. The size is read
    /// only after a successful download and is 0 otherwise, and an exception's message is returned
    /// in the 500 body.
    /// </summary>
    [HttpPost("models/download")]
    public async Task<ActionResult<object>> DownloadModel([FromBody] ModelDownloadRequest request)
    {
        try
        {
            var success = await _speechRecognitionService.EnsureModelDownloadedAsync(
                request.ModelName ?? "ggml-small.bin",
                forceRedownload: false);

            return Ok(new
            {
                Success = success,
                ModelName = request.ModelName ?? "ggml-small.bin",
                SizeInBytes = success ? _speechRecognitionService.GetModelSize(request.ModelName ?? "ggml-small.bin") : 0
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new
            {
                Success = false,
                ErrorMessage = ex.Message
            });
        }
    }
}

/// <summary>
/// Request body for the download endpoint; ModelName may be null, and the endpoint then uses its
/// default model.
/// </summary>
public class ModelDownloadRequest
{
    public string ModelName { get; set; }
}
