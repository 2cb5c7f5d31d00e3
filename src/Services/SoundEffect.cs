using System.Media;

namespace LinkTo.Services;

/// <summary>
/// Plays the scan sounds, embedded as Sounds.&lt;name&gt;.wav.
/// </summary>
public static class SoundEffect
{
    /// <summary>
    /// Plays on a pool thread, so the UI thread is not held up; None plays nothing.
    /// </summary>
    public static Task PlaySoundAsync(ScanSound sound)
    {
        if (sound == ScanSound.None)
        {
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            using Stream? stream = typeof(SoundEffect).Assembly.GetManifestResourceStream($"LinkTo.Sounds.{sound}.wav");
            if (stream == null)
            {
                return;
            }

            using SoundPlayer player = new(stream);
            player.PlaySync();
        });
    }
}
