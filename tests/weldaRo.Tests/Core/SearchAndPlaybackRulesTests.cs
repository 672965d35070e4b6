using weldaRo.Core.Domain;
using weldaRo.Core.Playback;
using weldaRo.Core.Search;

namespace weldaRo.Tests.Core;

public sealed class SearchAndPlaybackRulesTests
{
    [Fact]
    public void SearchIgnoresCaseAndAccentsAndHonoursTheLimit()
    {
        var index = new NormalizedSearchIndex();
        index.Rebuild([
            new MediaItem("1", "Le Fabuleux Destin d'Amélie", MediaKind.Movie, "c"),
            new MediaItem("2", "AMELIE live", MediaKind.Live, "c"),
            new MediaItem("3", "Heat", MediaKind.Movie, "c"),
        ]);

        var found = index.Search("amelie", null, 100);
        Assert.Equal(["2", "1"], found.Select(item => item.Id));
        Assert.Single(index.Search("AMÉLIE", null, 1));
        Assert.Equal("1", Assert.Single(index.Search("destin amelie", MediaKind.Movie, 10)).Id);
        Assert.Empty(index.Search("   ", null, 10));
    }

    [Fact]
    public async Task ReconnectRetriesThenRethrowsTheLastFailure()
    {
        var calls = 0;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new ReconnectPolicy(2).ExecuteAsync(_ =>
        {
            calls++;
            throw new InvalidOperationException($"failure {calls}");
        }));
        Assert.Equal(2, calls);
        Assert.Equal("failure 2", error.Message);

        calls = 0;
        await new ReconnectPolicy(3).ExecuteAsync(_ => ++calls < 2 ? throw new InvalidOperationException() : Task.CompletedTask);
        Assert.Equal(2, calls);
    }

    [Fact]
    public void DownloadKeyIsAFileSafeNameWithTheContainer()
    {
        var key = DownloadKey.FileNameFor(new MediaItem("42", "What? A/B: Story", MediaKind.Movie, "c", ContainerExtension: "mkv"));
        Assert.Equal("What_ A_B_ Story [Movie 42].mkv", key);
        Assert.EndsWith(".mp4", DownloadKey.FileNameFor(new MediaItem("7", "Pilot", MediaKind.Episode, "s")));
    }

    [Fact]
    public void ExternalPlayerArgumentsGetTheQuotedUrlAndTheHostHandle()
    {
        var arguments = ExternalPlayerCommand.Expand("--wid={HOST} {url}", new Uri("http://127.0.0.1:5000/s/1"), 1234);
        Assert.Equal("--wid=1234 \"http://127.0.0.1:5000/s/1\"", arguments);
    }

    [Fact]
    public void TrackPreferencePicksTheLanguageOrNothingWhenUnset()
    {
        PlayerTrackOption[] audio = [new(1, "Track 1", "en"), new(2, "Français", "fr-CA")];
        Assert.Equal(2, TrackPreference.SelectAudio(audio, AudioLanguagePreference.French)!.Id);
        Assert.Equal(1, TrackPreference.SelectAudio(audio, AudioLanguagePreference.Original)!.Id);
        Assert.Null(TrackPreference.SelectAudio(audio, AudioLanguagePreference.Unset));

        PlayerTrackOption[] subtitles = [new(-1, "Off"), new(3, "English"), new(4, "French")];
        Assert.Equal(-1, TrackPreference.SelectSubtitle(subtitles, SubtitleLanguagePreference.Off, true)!.Id);
        Assert.Equal(4, TrackPreference.SelectSubtitle(subtitles, SubtitleLanguagePreference.French, false)!.Id);
        Assert.Null(TrackPreference.SelectSubtitle(subtitles, SubtitleLanguagePreference.Unset, true));
        Assert.Equal(-1, TrackPreference.SelectSubtitle([new(-1, "Off"), new(5, "German", "de")], SubtitleLanguagePreference.English, false)!.Id);
        Assert.Equal(5, TrackPreference.SelectSubtitle([new(-1, "Off"), new(5, "German", "de")], SubtitleLanguagePreference.English, true)!.Id);
    }
}
