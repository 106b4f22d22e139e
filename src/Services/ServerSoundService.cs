/*
 * Plays named MP3 sounds on the server machine through NAudio, gated and scaled by settings read
 * from SettingsService. The constructor starts a background scan that decodes every MP3 in the
 * sounds folder into memory and caches it by file name without extension. PlaySoundAsync checks
 * the on/off settings, computes a volume and, on Windows only, hands off to a background task.
 * That task takes the decoded bytes from the cache, or decodes the file on a miss, plays them and
 * disposes the device after an estimated duration. Callers never wait for playback or see its
 * errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using System.Runtime.InteropServices;

namespace Code.Services
{
    public class ServerSoundService
    {
        private readonly ILogger<ServerSoundService> _logger;
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Keyed by the sound name exactly as given, so "Click" and "click" are separate entries.
        /// Values can be null when decoding failed, and such entries still count in
        /// GetCachedSoundCount.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CachedSound> _soundCache;
        private readonly string _soundsPath;

        public ServerSoundService(SettingsService settingsService, ILogger<ServerSoundService> logger)
        {
            _settingsService = settingsService;
            _logger = logger;
            
            // Sounds live in wwwroot/sounds below the current directory
            _soundsPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "sounds");
            _soundCache = new System.Collections.Concurrent.ConcurrentDictionary<string, CachedSound>();
            
            _logger.LogInformation("ServerSoundService initialized. Sounds path: {SoundsPath}", _soundsPath);
            
            // Preload all sounds in background
            _ = Task.Run(async () => await PreloadAllSoundsAsync());
        }

        /// <summary>
        /// Returns null instead of throwing, and both callers store that null in the cache. Later
        /// lookups for that name then get null without retrying the file.
        /// </summary>
        private CachedSound? LoadAndCacheSound(string soundFile)
        {
            try
            {
                _logger.LogInformation("Loading sound file: {SoundFile}", soundFile);
                
                // AudioFileReader decodes the MP3, so Length and the bytes read are the decoded
                // PCM stream, not the compressed file size.
                using var audioFile = new AudioFileReader(soundFile);
                
                // Pre-load audio data into memory for faster playback
                var audioData = new byte[audioFile.Length];
                // ReadExactly throws if fewer bytes arrive than requested; the catch below turns
                // that into a null result.
                audioFile.ReadExactly(audioData, 0, (int)audioFile.Length);
                
                _logger.LogInformation("Successfully loaded sound file: {SoundFile}, Length: {Length} bytes, Format: {WaveFormat}",
                    soundFile, audioData.Length, audioFile.WaveFormat);
                
                return new CachedSound
                {
                    AudioData = audioData,
                    WaveFormat = audioFile.WaveFormat
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load sound file: {SoundFile}", soundFile);
                return null;
            }
        }

        /// <summary>
        /// Always returns a completed task, even when playback is still pending or has failed.
        /// Exceptions are logged, never propagated.
        /// </summary>
        public Task PlaySoundAsync(string soundName)
        {
            try
            {
                _logger.LogInformation("PlaySoundAsync called for sound: {SoundName}", soundName);
                
                // Settings are read once, so the flags and volumes below all come from the same
                // snapshot.
                var settings = _settingsService.GetAllSettings();
                
                // Check if server-side sounds are enabled
                var serverSideSounds = _settingsService.GetBoolSetting("serverSideSounds", settings, false);
                var soundMuted = _settingsService.GetBoolSetting("soundMuted", settings, false);
                
                _logger.LogInformation("Server-side sounds enabled: {ServerSideSounds}, Sound muted: {SoundMuted}", 
                    serverSideSounds, soundMuted);
                
                // Playback needs serverSideSounds true and soundMuted false; a missing setting
                // counts as false for both.
                if (!serverSideSounds || soundMuted)
                {
                    _logger.LogInformation("Skipping sound playback - server-side sounds disabled or sound muted");
                    return Task.CompletedTask; // Server-side sounds disabled or sound muted
                }

                string soundFile = Path.Combine(_soundsPath, soundName + ".mp3");
                _logger.LogInformation("Looking for sound file: {SoundFile}", soundFile);
                
                if (!File.Exists(soundFile))
                {
                    _logger.LogWarning("Sound file not found: {SoundFile}", soundFile);
                    return Task.CompletedTask; // Sound file doesn't exist
                }

                // Get individual sound volume from settings
                string volumeKey = soundName.ToLower() + "SoundVolume";
                double individualVolume = 0.5; // Default volume
                // Only a value stored as a double is used. An int or string under this key falls
                // back to 0.5, unlike GetMasterSoundVolume, which parses strings.
                if (settings.TryGetValue(volumeKey, out var volumeObj) && volumeObj is double vol)
                {
                    individualVolume = vol;
                }

                // Get master volume from settings
                double masterVolume = 0.7; // Default master volume
                if (settings.TryGetValue("masterSoundVolume", out var masterVolumeObj) && masterVolumeObj is double mVol)
                {
                    masterVolume = mVol;
                }

                // Apply master volume as multiplier
                double finalVolume = Math.Max(0, Math.Min(1, masterVolume * individualVolume));

                _logger.LogInformation("Volume settings - Master: {MasterVolume}, Individual: {IndividualVolume}, Final: {FinalVolume}", 
                    masterVolume, individualVolume, finalVolume);

                // Handle Windows playback without waiting
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    _logger.LogInformation("Playing sound on Windows: {SoundName}", soundName);
                    // The returned task is already complete, so discarding it loses nothing.
                    // Errors are logged inside the background work.
                    _ = PlayCachedSoundOnWindowsAsync(soundName, soundFile, finalVolume); // Fire and forget
                }
                else
                {
                    // Other platforms are not supported
                    _logger.LogWarning("Server-side sound playback not supported on this platform: {Platform}", 
                        RuntimeInformation.OSDescription);
                }
            }
            catch (Exception ex)
            {
                // Log error but don't fail the request
                _logger.LogError(ex, "Error in PlaySoundAsync for sound: {SoundName}", soundName);
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the whole playback on a thread-pool task and returns immediately, so several sounds
        /// can play at once, each with its own output device.
        /// </summary>
        private Task PlayCachedSoundOnWindowsAsync(string soundName, string soundFile, double volume)
        {
            _ = Task.Run(async () =>
            {
                WaveOutEvent? outputDevice = null;
                RawSourceWaveStream? waveReader = null;
                try
                {
                    _logger.LogInformation("Starting Windows sound playback for: {SoundName}", soundName);
                    
                    // Get cached sound or load it if not cached
                    var cachedSound = _soundCache.GetOrAdd(soundName, name => LoadAndCacheSound(soundFile));
                    
                    if (cachedSound == null)
                    {
                        _logger.LogError("Failed to load cached sound: {SoundName}", soundName);
                        return;
                    }
                    
                    _logger.LogInformation("Successfully loaded cached sound: {SoundName}, Audio data length: {AudioDataLength}", 
                        soundName, cachedSound.AudioData.Length);
                    
                    // Create memory stream from cached audio data
                    using var audioStream = new MemoryStream(cachedSound.AudioData);
                    waveReader = new RawSourceWaveStream(audioStream, cachedSound.WaveFormat);
                    outputDevice = new WaveOutEvent();
                    
                    _logger.LogInformation("Created audio output device, setting volume to: {Volume}", volume);
                    
                    outputDevice.Volume = (float)volume;
                    outputDevice.Init(waveReader);
                    
                    _logger.LogInformation("Audio device initialized, calling Play()...");
                    
                    outputDevice.Play();
                    
                    _logger.LogInformation("Play() called successfully on audio device");
                    
                    // Calculate approximate duration based on audio data length
                    var bytesPerSecond = cachedSound.WaveFormat.SampleRate * cachedSound.WaveFormat.Channels * cachedSound.WaveFormat.BitsPerSample / 8d;
                    // For 44100 Hz stereo 32-bit data, bytesPerSecond is 44100 × 2 × 32 / 8 =
                    // 352800, so 705600 bytes give 2 seconds.
                    var durationSeconds = cachedSound.AudioData.Length / bytesPerSecond;
                    var soundDuration = TimeSpan.FromSeconds(durationSeconds);
                    
                    _logger.LogInformation("Sound duration calculated as: {Duration}ms, waiting for completion...", soundDuration.TotalMilliseconds);
                    
                    // Wait for the estimated sound duration
                    await Task.Delay((int)(soundDuration.TotalMilliseconds * 1.1) + 500); // 10% buffer + 500ms
                    
                    _logger.LogInformation("Sound playback completed, cleaning up resources");
                    
                    // Explicitly dispose of the audio output device
                    outputDevice.Stop();
                    outputDevice.Dispose();
                    
                    await waveReader.DisposeAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error during Windows audio playback for sound: {SoundName}", soundName);
                }
                finally
                {
                    // Repeats the cleanup so the device and reader are released even when an
                    // earlier step threw. Failures here are only logged, so nothing escapes the
                    // background task.
                    try
                    {
                        outputDevice?.Stop();
                        outputDevice?.Dispose();
                        if (waveReader != null)
                        {
                            await waveReader.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error during cleanup for sound: {SoundName}", soundName);
                    }
                }
            });
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Any exception from the settings service reads as disabled.
        /// </summary>
        public bool IsServerSidePlaybackEnabled()
        {
            try
            {
                var settings = _settingsService.GetAllSettings();
                return _settingsService.GetBoolSetting("serverSideSounds", settings, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any exception reads as not muted. With IsServerSidePlaybackEnabled failing the same way,
        /// playback stays off in that case.
        /// </summary>
        public bool IsSoundMuted()
        {
            try
            {
                var settings = _settingsService.GetAllSettings();
                return _settingsService.GetBoolSetting("soundMuted", settings, false);
            }
            catch
            {
                return false;
            }
        }

        public double GetMasterSoundVolume()
        {
            try
            {
                var settings = _settingsService.GetAllSettings();
                
                // Parsing the value's string form accepts both numbers and numeric strings, so
                // "0.9" gives 0.9. The result is returned unclamped.
                if (settings.TryGetValue("masterSoundVolume", out var volumeObj) && 
                    double.TryParse(volumeObj?.ToString(), out var volume))
                {
                    return volume;
                }
                
                return 0.7; // Default master volume
            }
            catch
            {
                return 0.7;
            }
        }

        /// <summary>
        /// Select is lazy. Task.WhenAll enumerates it on the calling thread, so each file is
        /// decoded one after another before WhenAll returns. The tasks themselves are already
        /// complete.
        /// </summary>
        public Task PreloadSoundsAsync(IEnumerable<string> soundNames)
        {
            try
            {
                var tasks = soundNames.Select(soundName =>
                {
                    var soundFile = Path.Combine(_soundsPath, soundName + ".mp3");
                    if (File.Exists(soundFile))
                    {
                        // TryAdd keeps any existing entry, so a sound already cached by a play
                        // call is not decoded again into the cache. A failed decode adds null.
                        _soundCache.TryAdd(soundName, LoadAndCacheSound(soundFile));
                    }
                    return Task.CompletedTask;
                });
                
                return Task.WhenAll(tasks);
            }
            catch
            {
                // Ignore preload errors
                return Task.CompletedTask;
            }
        }

        public async Task PreloadAllSoundsAsync()
        {
            try
            {
                if (!Directory.Exists(_soundsPath))
                {
                    return;
                }
                
                // Only the top level of the folder is searched. Names lose the .mp3 extension to
                // match the keys PlaySoundAsync builds.
                var soundFiles = Directory.GetFiles(_soundsPath, "*.mp3");
                var soundNames = soundFiles.Select(Path.GetFileNameWithoutExtension);
                
                await PreloadSoundsAsync(soundNames);
            }
            catch
            {
                // Ignore preload errors
            }
        }

        public int GetCachedSoundCount()
        {
            return _soundCache.Count;
        }

        /// <summary>
        /// Holds one decoded sound: the raw PCM bytes and the format needed to interpret them, both
        /// set once at creation.
        /// </summary>
        private class CachedSound
        {
            public required byte[] AudioData { get; init; }
            public required WaveFormat WaveFormat { get; init; }
        }
    }
}
