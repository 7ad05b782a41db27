/*
 * Sends synthesized speech through CloudTranscriber to a signed-in stub and checks status codes,
 * text, translation and the word limit. One test runs with no stub at all and expects a silent
 * clip to return null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dormetra.Core;
using Dormetra.Models;
using Xunit;

namespace Dormetra.Tests;

public class TranscriptionTests
{
    [Fact]
    public async Task TwoUtterancesGiveTwoDifferentTexts()
    {
        using var stub = new StubServer();
        await StubServer.SignInAsync();
        var transcriber = new CloudTranscriber();

        var first = await transcriber.TranscribeAsync(Speech.Say("hello world this is a test"), new AppSettings());
        var second = await transcriber.TranscribeAsync(Speech.Say("the quick brown fox jumps over the lazy dog"), new AppSettings());

        Assert.NotNull(first);
        Assert.NotNull(second);
        Assert.Equal(0, first.Status);
        Assert.Equal(0, second.Status);
        Assert.NotEmpty(first.Text);
        Assert.NotEmpty(second.Text);
        // Different phrases must produce different texts.
        Assert.NotEqual(first.Text, second.Text);
    }

    [Fact]
    public async Task SilentClipSendsNothing()
    {
        // No stand-in runs: a request would fail, so null proves none was sent.
        var result = await new CloudTranscriber().TranscribeAsync(new float[32000], new AppSettings());

        Assert.Null(result);
    }

    [Fact]
    public async Task SpanishOutputTranslatesTheText()
    {
        using var stub = new StubServer();
        await StubServer.SignInAsync();
        var settings = new AppSettings { TranslationEnabled = true, OutputLanguageKey = "es" };

        var result = await new CloudTranscriber().TranscribeAsync(Speech.Say("hello world this is a test"), settings);

        Assert.NotNull(result);
        Assert.NotEmpty(result.Text);
        Assert.NotNull(result.OriginalText);
        // When translation is on, the untranslated text is kept in OriginalText, separate from the
        // translated Text.
        Assert.NotEqual(result.OriginalText, result.Text);
    }

    [Fact]
    public async Task UsedUpWordLimitAnswersStatus3()
    {
        // A limit of one word lets the first request through, but the six-word result uses up the
        // limit.
        using var stub = new StubServer(new Dictionary<string, string> { ["STUB_WORD_LIMIT"] = "1" });
        await StubServer.SignInAsync();
        var transcriber = new CloudTranscriber();
        var clip = Speech.Say("hello world this is a test");

        var first = await transcriber.TranscribeAsync(clip, new AppSettings());
        var second = await transcriber.TranscribeAsync(clip, new AppSettings());

        Assert.Equal(0, first!.Status);
        Assert.Equal(3, second!.Status);
        // A used-up limit returns status 3 with empty text rather than null.
        Assert.Equal("", second.Text);
    }
}
