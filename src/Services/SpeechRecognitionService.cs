/*
 * Runs local speech-to-text with Whisper.net. TranscribeAudioAsync gets a cached WhisperFactory
 * for the requested model, resamples the WAV input to 16 kHz through a temporary file, and joins
 * the text of the recognized segments. Model files live in a folder under the temp directory.
 * EnsureModelDownloadedAsync reuses a file that passes ValidateModelAsync; otherwise it downloads
 * the model to a uniquely named temporary file and moves it into place. Loaded factories and
 * resolved paths are shared in two dictionaries, the factory cache guarded by a lock, and
 * DeleteModelFileAsync disposes a factory before removing its file. Separate helpers turn WebM
 * input into WAV bytes or a WAV stream through Media Foundation, and most public methods report
 * failure by returning null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Whisper.net;
using Whisper.net.Ggml;
using NAudio.Wave;

namespace Code.Services
{
    /// <summary>
    /// State lives per instance: both caches start empty, so a new instance rereads and revalidates
    /// model files from disk before using them.
    /// </summary>
    public class SpeechRecognitionService
    {
        private readonly ILogger<SpeechRecognitionService> _logger;
        /// <summary>
        /// Loaded factories keyed by the model file name exactly as passed in, for example
        /// "ggml-small.bin"; every read and write of this dictionary goes through _lockObject.
        /// </summary>
        private readonly Dictionary<string, WhisperFactory> _modelFactories = new();
        /// <summary>
        /// Maps a model file name to the full path of a file that passed validation or was just
        /// downloaded; EnsureModelDownloadedAsync fills it, and an entry is removed when its file
        /// is found bad.
        /// </summary>
        private readonly Dictionary<string, string> _modelPaths;
        /// <summary>
        /// Guards _modelFactories and is held only for dictionary work, never across an await,
        /// because C# does not allow awaiting inside a lock block.
        /// </summary>
        private readonly Lock _lockObject = new();
        /// <summary>
        /// Folder under the system temp path that holds downloaded model files; IsModelAvailable,
        /// GetModelSize and the download logic all build their paths from it.
        /// </summary>
        private readonly string _modelsDirectory;

        public SpeechRecognitionService(ILogger<SpeechRecognitionService> logger)
        {
            _logger = logger;
            _modelPaths = new Dictionary<string, string>();
            
            // Initialize models directory
            _modelsDirectory = Path.Combine(Path.GetTempPath(), "code", "whisper");
            // Creating the folder here is best effort: a failure is only logged, and
            // EnsureModelDownloadedAsync creates it again before each download.
            InitializeModelsDirectory();
        }
        
        private void InitializeModelsDirectory()
        {
            try
            {
                Directory.CreateDirectory(_modelsDirectory);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create Whisper models directory");
            }
        }

        /// <summary>
        /// Makes sure a usable model file exists and records its path, returning true on success.
        /// Checks run in order: the cached path, then the file on disk, then a fresh download;
        /// forceRedownload skips the first two. Any exception, timeout or undersized download
        /// becomes false, so callers only ever see success or failure.
        /// </summary>
        public async Task<bool> EnsureModelDownloadedAsync(string modelName = "ggml-small.bin", bool forceRedownload = false)
        {
            try
            {
                // Check if we already have this model in cache
                if (_modelPaths.TryGetValue(modelName, out var existingPath) && File.Exists(existingPath) && !forceRedownload)
                {
                    if (await ValidateModelAsync(existingPath))
                    {
                        return true;
                    }
                    else
                    {
                        // A bad cached file is removed and its entry forgotten, so the disk check
                        // below does not accept it again and the download replaces it.
                        await DeleteModelFileAsync(existingPath);
                        _modelPaths.Remove(modelName);
                    }
                }

                var modelPath = Path.Combine(_modelsDirectory, modelName);

                // Check if file already exists on disk
                if (File.Exists(modelPath) && !forceRedownload)
                {
                    if (await ValidateModelAsync(modelPath))
                    {
                        _modelPaths[modelName] = modelPath;
                        return true;
                    }
                    else
                    {
                        // DeleteModelFileAsync swallows its own failures, so execution continues
                        // to the download even if the bad file is still on disk.
                        await DeleteModelFileAsync(modelPath);
                    }
                }

                // File doesn't exist or is corrupted, download it
                
                // Ensure directory exists
                Directory.CreateDirectory(_modelsDirectory);

                // Download to temporary file first
                var tempDownloadPath = Path.Combine(_modelsDirectory, $"{Path.GetFileNameWithoutExtension(modelName)}_{Guid.NewGuid()}.bin");
                
                // Downloading to a unique name such as "ggml-small_<guid>.bin" means a
                // half-written file never sits at the final path that the disk check reads.
                try
                {
                    // This ten-minute source governs the copy below; its expiry surfaces as
                    // OperationCanceledException, which is rethrown as a TimeoutException.
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                    
                    // Always requests the unquantized variant of the type chosen by GetGgmlType,
                    // so the file name only selects the size family.
                    await using var modelStream = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(
                        GetGgmlType(modelName),
                        QuantizationType.NoQuantization,
                        CancellationToken.None);

                    // Stream to file with better handling
                    await using var fileWriter = File.OpenWrite(tempDownloadPath);
                    
                    // The copy uses an 8 KB buffer and the ten-minute token; it starts here and is
                    // awaited further down.
                    var copyTask = modelStream.CopyToAsync(fileWriter, 8192, cts.Token);
                    
                    // Monitor the copy operation
                    var monitoringToken = cts.Token;
                    var monitoringTask = Task.Run(async () => 
                    {
                        var lastSize = 0L;
                        var noProgressCount = 0;
                        var maxNoProgress = 5;
                        
                        while (!copyTask.IsCompleted && !monitoringToken.IsCancellationRequested)
                        {
                            await Task.Delay(2000, monitoringToken);
                            if (File.Exists(tempDownloadPath))
                            {
                                var currentSize = new FileInfo(tempDownloadPath).Length;
                                if (currentSize == lastSize)
                                {
                                    noProgressCount++;
                                    if (noProgressCount >= maxNoProgress)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    lastSize = currentSize;
                                    noProgressCount = 0;
                                }
                            }
                        }
                    }, monitoringToken);
                    
                    try
                    {
                        // Awaiting the copy is what actually waits for the download. A
                        // cancellation here becomes a TimeoutException, which the surrounding
                        // catch turns into false after removing the temp file.
                        await copyTask;
                    }
                    catch (OperationCanceledException)
                    {
                        throw new TimeoutException($"Download timed out or was cancelled for {modelName}");
                    }
                    
                    // Ensure the stream is fully flushed and the file is complete
                    await Task.Delay(100);
                    // Flushing and closing the writer before measuring and moving the file makes
                    // the length read next final and keeps File.Move from hitting an open handle;
                    // the later await-using disposal of the closed stream does nothing more.
                    await fileWriter.FlushAsync();
                    fileWriter.Close();
                    
                    // Validate the downloaded file
                    var downloadedFileInfo = new FileInfo(tempDownloadPath);
                    
                    // Known sizes for quick validation
                    var knownSizes = new Dictionary<string, long>
                    {
                        ["tiny"] = 39 * 1024 * 1024L,      // ~39MB
                        ["base"] = 74 * 1024 * 1024L,      // ~74MB
                        ["small"] = 244 * 1024 * 1024L,    // ~244MB
                        ["medium"] = 769 * 1024 * 1024L,   // ~769MB
                        ["large"] = 1550 * 1024 * 1024L,   // ~1550MB
                        ["turbo"] = 809 * 1024 * 1024L     // ~809MB
                    };
                    
                    // Determine which model size this is
                    var modelSizeKey = modelName.Replace("ggml-", "").Replace(".bin", "");
                    // The size key comes from stripping the prefix and extension, so
                    // "ggml-small.bin" gives "small"; names without a known key skip this check.
                    // The first condition (below 90%) always holds when the second (below 50%)
                    // does, so only the 50% test decides. For small at 244 MiB, a file under 122
                    // MiB is rejected.
                    if (knownSizes.TryGetValue(modelSizeKey, out var expectedMinSize))
                    {
                        // Reject only files that are far below the expected size
                        var tolerance = expectedMinSize * 0.1;
                        if (downloadedFileInfo.Length < (expectedMinSize - tolerance) && downloadedFileInfo.Length < expectedMinSize * 0.5)
                        {
                            await DeleteModelFileAsync(tempDownloadPath);
                            return false;
                        }
                    }
                    
                    // Move to final location
                    if (File.Exists(modelPath))
                    {
                        await DeleteModelFileAsync(modelPath);
                    }
                    // File.Move without the overwrite flag throws if the target exists, which is
                    // why an existing file is deleted just above; a failed move lands in the catch
                    // below.
                    File.Move(tempDownloadPath, modelPath);

                    _modelPaths[modelName] = modelPath;
                    return true;
                }
                catch (Exception)
                {
                    // Clean up temp file if it exists
                    if (File.Exists(tempDownloadPath))
                    {
                        try
                        {
                            await DeleteModelFileAsync(tempDownloadPath);
                        }
                        catch
                        {
                            // Ignore cleanup errors
                        }
                    }
                    
                    // The temp file is removed on a best-effort basis, and the caller only learns
                    // false; the exception itself is not logged.
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Disposes the cached factory, forces garbage collection, then deletes the file with
        /// retries, falling back to moving it aside. It never throws and returns nothing, so
        /// callers cannot tell whether the file is gone. Each call takes at least about three
        /// seconds because of the collection loop.
        /// </summary>
        private async Task DeleteModelFileAsync(string modelPath)
        {
            try
            {
                // DISPOSE FACTORY FIRST to release all file handles
                var modelName = Path.GetFileNameWithoutExtension(modelPath);
                await DisposeModelFactoryAsync(modelName);
                
                // Force garbage collection multiple times to release file handles from all components
                for (int i = 0; i < 3; i++)
                {
                    // Collecting, waiting for finalizers, then collecting again lets the
                    // finalizers of unreachable objects release native handles before the delete;
                    // this runs three rounds with one-second pauses.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    await Task.Delay(1000); // Give time for cleanup
                }
                
                // Retry deletion with exponential backoff
                var attempts = 0;
                var maxAttempts = 8;
                var deleted = false;
                
                // Makes up to eight attempts. A locked file waits 2, 4 and 8 seconds, then 10
                // seconds per try. An IOException or UnauthorizedAccessException waits one or two
                // seconds times the attempt count. On the last attempt the exception filters no
                // longer match, so the exception leaves the loop and the outer catch swallows it.
                while (attempts < maxAttempts && !deleted)
                {
                    try
                    {
                        if (File.Exists(modelPath))
                        {
                            // Check if file is still locked
                            if (IsFileLocked(modelPath))
                            {
                                attempts++;
                                var delayMs = Math.Min(2000 * (int)Math.Pow(2, attempts - 1), 10000); // 2s, 4s, 8s, 10s, 10s...
                                await Task.Delay(delayMs);
                                continue;
                            }
                            
                            File.Delete(modelPath);
                            deleted = true;
                        }
                        else
                        {
                            deleted = true; // File doesn't exist, consider it deleted
                        }
                    }
                    catch (IOException) when (attempts < maxAttempts - 1)
                    {
                        attempts++;
                        var delayMs = Math.Min(1000 * attempts, 8000);
                        await Task.Delay(delayMs);
                    }
                    catch (UnauthorizedAccessException) when (attempts < maxAttempts - 1)
                    {
                        attempts++;
                        var delayMs = Math.Min(2000 * attempts, 10000);
                        await Task.Delay(delayMs);
                    }
                }
                
                // When deletion keeps failing, moving the file still clears the final path so a
                // new download can take its place: first to a uniquely named file in the temp
                // folder, then to a timestamped name next to the original.
                if (!deleted && File.Exists(modelPath))
                {
                    // Try to move the corrupted file to a backup location instead of deleting
                    try
                    {
                        var backupPath = Path.Combine(Path.GetTempPath(), $"corrupted_whisper_{Guid.NewGuid()}.bin");
                        File.Move(modelPath, backupPath);
                        deleted = true; // Consider it successful since we removed it from the main path
                    }
                    catch (Exception)
                    {
                        // Last resort: rename with timestamp
                        try
                        {
                            var renamedPath = modelPath + ".backup." + DateTime.Now.ToString("yyyyMMddHHmmss");
                            File.Move(modelPath, renamedPath);
                            deleted = true;
                        }
                        catch (Exception)
                        {
                            // Continue anyway - the new download might still work if the file gets overwritten
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Probes for other handles by opening the file for read and write with no sharing; success
        /// means no other handle holds it, and the probe closes again at once. A missing file also
        /// raises an IOException subclass and so reads as locked, which is why the caller checks
        /// File.Exists first.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            try
            {
                using var fileStream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false; // File is not locked
            }
            catch (IOException)
            {
                return true; // File is locked
            }
            catch (UnauthorizedAccessException)
            {
                return true; // Access denied, likely locked
            }
        }

        /// <summary>
        /// Runs three checks, cheapest first: a size of at least 1 MiB, a four-byte magic header,
        /// then an actual load through WhisperFactory.FromPath on a worker thread. Every failure,
        /// including an unreadable file, returns false instead of throwing.
        /// </summary>
        private async Task<bool> ValidateModelAsync(string modelPath)
        {
            try
            {
                if (!File.Exists(modelPath))
                    return false;

                var fileInfo = new FileInfo(modelPath);
                
                // Check minimum size (even the smallest model is > 1MB)
                if (fileInfo.Length < 1024 * 1024)
                {
                    return false;
                }

                // Check header magic bytes
                using var fileStream = File.OpenRead(modelPath);
                using var reader = new BinaryReader(fileStream);
                
                // Read first 4 bytes to check the magic
                var magicBytes = reader.ReadBytes(4);
                if (magicBytes.Length < 4)
                {
                    return false;
                }

                // Expected magic is "ggml" (0x67676d6c)
                var magicUInt = BitConverter.ToUInt32(magicBytes, 0);
                // The four bytes are read as an unsigned integer in the platform's byte order
                // before the comparison with the constant, so the result depends on that order.
                if (magicUInt != 0x67676d6c)
                {
                    return false;
                }

                // Try to create WhisperFactory to validate the model can be loaded
                try
                {
                    // The header stream stays open while the test factory loads; File.OpenRead
                    // shares read access, so the load can open the same file.
                    fileStream.Position = 0; // Reset stream position
                    
                    // Just validate the model can be loaded, don't keep the factory alive
                    await Task.Run(() =>
                    {
                        // The test factory is disposed as soon as the lambda ends, so validation
                        // leaves no factory in the cache and no handle on the file.
                        using var testFactory = WhisperFactory.FromPath(modelPath);
                    });
                    
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Picks the model family by the first matching substring in a fixed order,
        /// case-insensitively through ToLower. "ggml-small.bin" gives Small, any name containing
        /// "large" gives LargeV3, and a name that matches none falls back to Base.
        /// </summary>
        private GgmlType GetGgmlType(string modelName)
        {
            return modelName.ToLower() switch
            {
                var name when name.Contains("tiny") => GgmlType.Tiny,
                var name when name.Contains("base") => GgmlType.Base,
                var name when name.Contains("small") => GgmlType.Small,
                var name when name.Contains("medium") => GgmlType.Medium,
                var name when name.Contains("large") => GgmlType.LargeV3,
                _ => GgmlType.Base // Default fallback
            };
        }

        /// <summary>
        /// Returns the cached factory for a model or builds one, downloading the file if needed;
        /// null means the model could not be obtained or loaded. The cache lookup and insert are
        /// locked, but the download and load run outside the lock, so two concurrent first calls
        /// can both load. TryAdd then keeps the first factory and the other caller disposes its
        /// own.
        /// </summary>
        private async Task<WhisperFactory?> GetWhisperFactoryAsync(string modelName = "ggml-small.bin")
        {
            lock (_lockObject)
            {
                if (_modelFactories.TryGetValue(modelName, out var existingFactory))
                {
                    return existingFactory;
                }
            }

            var modelDownloaded = await EnsureModelDownloadedAsync(modelName);
            if (!modelDownloaded)
                return null;

            // Get the actual model path - either cached or from disk
            if (!_modelPaths.TryGetValue(modelName, out var modelPath))
            {
                // Model was found on disk check, construct the path
                modelPath = Path.Combine(_modelsDirectory, modelName);
                // Falls back to the path inside the models folder when no cached entry exists; if
                // the file is missing there too, the result is null.
                if (!File.Exists(modelPath))
                {
                    return null;
                }
            }

            // Try to create the factory, with retry on fresh download if needed
            var attempts = 0;
            // Allows two attempts: one with the current file and, after a load failure, one with a
            // freshly forced download.
            const int maxAttempts = 2;
            
            while (attempts < maxAttempts)
            {
                try
                {
                    // Building and disposing a processor forces the native model to load fully, so
                    // a corrupt file fails here as WhisperModelLoadException rather than later
                    // during transcription.
                    var factory = WhisperFactory.FromPath(modelPath);

                    // Build a processor once to make sure the model really loads
                    await using (var testProcessor = factory.CreateBuilder().WithLanguage("auto").Build())
                    {
                    }
                    
                    lock (_lockObject)
                    {
                        if (_modelFactories.TryAdd(modelName, factory))
                        {
                            return factory;
                        }
                        else
                        {
                            factory.Dispose();
                            return _modelFactories[modelName];
                        }
                    }
                }
                catch (WhisperModelLoadException)
                {
                    attempts++;
                    
                    if (attempts >= maxAttempts)
                    {
                        _logger.LogError($"Failed to create Whisper factory after {maxAttempts} attempts for model: {modelPath}");
                        return null;
                    }
                    
                    // Dispose factory before deleting to release file handles
                    await DisposeModelFactoryAsync(modelName);
                    
                    // Remove the corrupted model file
                    if (File.Exists(modelPath))
                    {
                        // The file is deleted and its path entry dropped before the forced
                        // download, so the next attempt loads the newly downloaded file.
                        await DeleteModelFileAsync(modelPath);
                    }
                    
                    // Clear from cache
                    _modelPaths.Remove(modelName);
                    
                    // Re-download
                    var redownloaded = await EnsureModelDownloadedAsync(modelName, forceRedownload: true);
                    // A failed redownload ends the method with null instead of retrying the load
                    // on the old path.
                    if (!redownloaded)
                    {
                        return null;
                    }
                    
                    // Update model path for next attempt
                    if (!_modelPaths.TryGetValue(modelName, out modelPath))
                    {
                        modelPath = Path.Combine(_modelsDirectory, modelName);
                    }
                }
                catch (Exception)
                {
                    // Any other load error is neither retried nor logged.
                    return null;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Disposes and uncaches the factory under the lock, then waits 100 ms outside it because
        /// awaiting inside a lock is not allowed. A name with no cached factory only waits. A
        /// dispose that throws leaves the entry in the cache.
        /// </summary>
        private async Task DisposeModelFactoryAsync(string modelName)
        {
            lock (_lockObject)
            {
                if (_modelFactories.TryGetValue(modelName, out var factory))
                {
                    try
                    {
                        factory.Dispose();
                        _modelFactories.Remove(modelName);
                    }
                    catch (Exception)
                    {
                        // Ignore dispose errors
                    }
                }
            }
            
            // Additional wait to ensure OS releases file handle
            await Task.Delay(100);
        }

        /// <summary>
        /// Transcribes a WAV stream with automatic language detection. It returns the segment texts
        /// joined by single spaces, an empty string when no segment has text, or null on any
        /// failure. A non-seekable stream gives null because setting Position throws. The stream is
        /// read to the end but not disposed here.
        /// </summary>
        public async Task<string?> TranscribeAudioAsync(Stream audioStream, string modelName = "ggml-small.bin")
        {
            try
            {
                var factory = await GetWhisperFactoryAsync(modelName);
                if (factory == null)
                    return null;

                audioStream.Position = 0;
                
                // Convert to 16kHz WAV if needed
                using var resampledStream = await ResampleTo16kHzAsync(audioStream);
                if (resampledStream == null)
                    return null;

                // A new processor is built for each call; only the factory is shared across calls.
                using var processor = factory.CreateBuilder()
                    .WithLanguage("auto")
                    .Build();

                var transcription = new List<string>();

                // Segments arrive in order; blank ones are dropped so they add no extra spaces to
                // the join.
                await foreach (var result in processor.ProcessAsync(resampledStream))
                {
                    if (!string.IsNullOrWhiteSpace(result.Text))
                    {
                        transcription.Add(result.Text);
                    }
                }

                var fullTranscription = string.Join(" ", transcription).Trim();
                
                return fullTranscription;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Converts WebM audio to WAV format suitable for transcription
        /// </summary>
        public async Task<byte[]?> ConvertWebMToWavAsync(Stream webmStream)
        {
            // Input is spooled to a temp file because MediaFoundationReader reads from a path, and
            // the WAV written by WaveFileWriter is read fully into memory. The reader is disposed
            // at the end of the try block, before the finally block runs, so its handle does not
            // block deleting the temp files.
            try
            {
                // Create temporary files
                var tempWebMPath = Path.GetTempFileName();
                var tempWavPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.wav");

                try
                {
                    // Write WebM to temporary file
                    using (var fileStream = File.Create(tempWebMPath))
                    {
                        await webmStream.CopyToAsync(fileStream);
                    }
                    
                    // Convert WebM to WAV using NAudio
                    using var reader = new MediaFoundationReader(tempWebMPath);
                    WaveFileWriter.CreateWaveFile(tempWavPath, reader);

                    // Return the WAV file contents
                    return await File.ReadAllBytesAsync(tempWavPath);
                }
                finally
                {
                    // Clean up temporary files
                    if (File.Exists(tempWebMPath))
                        File.Delete(tempWebMPath);
                    if (File.Exists(tempWavPath))
                        File.Delete(tempWavPath);
                }
            }
            catch (Exception ex)
            {
                // Any failure during the copy, decode or file access is logged and reported as
                // null.
                _logger.LogError(ex, "Failed to convert WebM to WAV");
                return null;
            }
        }

        /// <summary>
        /// Performs the same conversion as ConvertWebMToWavAsync but returns an open read-only
        /// FileStream on the WAV file instead of its bytes. Temp files are removed only when
        /// conversion fails; on success the caller owns the returned stream, and both files stay in
        /// the temp folder after it is closed.
        /// </summary>
        public async Task<Stream?> ConvertWebMToWavStreamAsync(Stream webmStream)
        {
            try
            {
                // Create temporary files
                var tempWebMPath = Path.GetTempFileName();
                var tempWavPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.wav");

                try
                {
                    // Write WebM to temporary file
                    using (var fileStream = File.Create(tempWebMPath))
                    {
                        await webmStream.CopyToAsync(fileStream);
                    }
                    
                    // Convert WebM to WAV using NAudio
                    using var reader = new MediaFoundationReader(tempWebMPath);
                    WaveFileWriter.CreateWaveFile(tempWavPath, reader);

                    // Return the WAV file as a stream (file won't be deleted)
                    return new FileStream(tempWavPath, FileMode.Open, FileAccess.Read);
                }
                catch
                {
                    // Clean up on error
                    if (File.Exists(tempWebMPath))
                        File.Delete(tempWebMPath);
                    if (File.Exists(tempWavPath))
                        File.Delete(tempWavPath);
                    // Rethrowing after cleanup lets the outer catch log the error and return null.
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to convert WebM to WAV stream");
                return null;
            }
        }

        /// <summary>
        /// Only checks that the file exists in the models folder; it neither validates the file nor
        /// consults the caches, so a file that would fail ValidateModelAsync still reports true.
        /// </summary>
        public bool IsModelAvailable(string modelName = "ggml-small.bin")
        {
            var modelPath = Path.Combine(_modelsDirectory, modelName);
            var exists = File.Exists(modelPath);
            
            return exists;
        }

        /// <summary>
        /// Returns the size in bytes of the model file, or 0 when the file is absent.
        /// </summary>
        public long GetModelSize(string modelName = "ggml-small.bin")
        {
            var modelPath = Path.Combine(_modelsDirectory, modelName);
            return File.Exists(modelPath) ? new FileInfo(modelPath).Length : 0;
        }

        /// <summary>
        /// Resamples audio to 16kHz if needed, using high-performance resampler
        /// </summary>
        private async Task<Stream?> ResampleTo16kHzAsync(Stream audioStream)
        {
            // Requires WAV input, because WaveFileReader parses the temp copy. Both success paths
            // open the file with DeleteOnClose, so the temp file is removed when the caller
            // disposes the returned stream, which the caller owns.
            try
            {
                // Save to temporary file for processing
                var tempInputPath = Path.GetTempFileName();
                var tempOutputPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.wav");

                try
                {
                    // Write input stream to temp file
                    using var inputFileStream = File.Create(tempInputPath);
                    await audioStream.CopyToAsync(inputFileStream);
                    // Closing the write handle before WaveFileReader opens the same path lets the
                    // read succeed; the later using disposal is then a no-op.
                    inputFileStream.Close();

                    using var reader = new WaveFileReader(tempInputPath);
                    
                    // Check if resampling is needed
                    if (reader.WaveFormat.SampleRate == 16000)
                    {
                        // Return the original file stream
                        reader.Dispose();
                        // The reader is disposed first so its handle does not conflict with the
                        // new DeleteOnClose stream. At 16 kHz the input file is returned
                        // unchanged, whatever its channel count or sample format.
                        return new FileStream(tempInputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
                    }

                    // Use high-performance Media Foundation resampler
                    var targetFormat = new WaveFormat(16000, reader.WaveFormat.Channels);
                    // The target is 16-bit PCM at 16 kHz with the source channel count, since this
                    // WaveFormat constructor defaults to 16 bits; for example, 44.1 kHz stereo
                    // becomes 16 kHz 16-bit stereo.
                    using (var resampler = new MediaFoundationResampler(reader, targetFormat))
                    {
                        WaveFileWriter.CreateWaveFile(tempOutputPath, resampler);
                    }
                    
                    reader.Dispose();
                    // The input copy is deleted once the output is written; disposing the reader
                    // just before releases its handle so the delete can succeed.
                    File.Delete(tempInputPath);

                    // Return resampled file
                    return new FileStream(tempOutputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
                }
                catch
                {
                    // Clean up temporary files on error
                    if (File.Exists(tempInputPath))
                        File.Delete(tempInputPath);
                    if (File.Exists(tempOutputPath))
                        File.Delete(tempOutputPath);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Returns null after logging, which TranscribeAudioAsync turns into a null
                // transcription.
                _logger.LogError(ex, "Failed to resample audio to 16kHz");
                return null;
            }
        }

        /// <summary>
        /// Disposes every cached factory, ignoring individual dispose errors, and empties the
        /// cache. Entries in _modelPaths are kept, so a later transcription reloads a factory from
        /// the recorded file.
        /// </summary>
        public void Dispose()
        {
            lock (_lockObject)
            {
                foreach (var factory in _modelFactories.Values)
                {
                    try
                    {
                        factory?.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                _modelFactories.Clear();
            }
        }
    }
}
