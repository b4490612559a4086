/*
 * Runs the worker against a ComfyUI install directory and checks process start and stop, image
 * generation and audio generation through the local API. ComfyUiHost gives each host its own
 * install directory and a loopback base URL on a port from Stub.FreePort. ImageAsync and the test
 * bodies unpack the base64 data URLs and read sizes straight from the PNG and WAV headers.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;

namespace AIWorkerService.Tests;

public sealed class ComfyUiTests
{
    [Fact]
    public async Task ComfyUi_starts_from_its_install_directory_and_stops()
    {
        using var host = ComfyUiHost(Path.Combine(Stub.StubsDirectory, "comfyui"));
        // A fresh empty directory has no main.py, so starting ComfyUI from it must fail with 400
        // and name that file.
        using var empty = ComfyUiHost(Directory.CreateTempSubdirectory().FullName);

        var started = WorkerHost.Json(await host.Admin.PostAsync("/local-api/runtimes/comfyui/start", null));
        var stopped = WorkerHost.Json(await host.Admin.PostAsync("/local-api/runtimes/comfyui/stop", null));

        Assert.True(started.GetProperty("isRunning").GetBoolean());
        Assert.False(stopped.GetProperty("isRunning").GetBoolean());
        // Restart is not a route and gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Admin.PostAsync("/local-api/runtimes/comfyui/restart", null)).StatusCode);
        var missing = await empty.Admin.PostAsync("/local-api/runtimes/comfyui/start", null);
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("main.py", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Image_test_returns_pngs_of_the_requested_size()
    {
        using var host = ComfyUiHost(Path.Combine(Stub.StubsDirectory, "comfyui"));

        var square = await ImageAsync(host, new { prompt = "A lighthouse", width = 512, height = 512, seed = 1 });
        var wide = await ImageAsync(host, new { prompt = "A lighthouse", width = 768, height = 512, seed = 1 });
        var otherSeed = await ImageAsync(host, new { prompt = "A lighthouse", width = 768, height = 512, seed = 2 });

        // PngSize reads width and height from the image header, so the returned images must have
        // exactly the requested pixels.
        Assert.Equal((512, 512), PngSize(square));
        Assert.Equal((768, 512), PngSize(wide));
        // The same prompt and size with another seed must give different bytes.
        Assert.NotEqual(wide, otherSeed);
        // A width of 500 is refused while 512 and 768 pass.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Admin.PostAsJsonAsync("/local-api/images/test", new { prompt = "A lighthouse", width = 500 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Admin.PostAsJsonAsync("/local-api/images/test", new { prompt = "" })).StatusCode);
    }

    [Fact]
    public async Task Audio_test_returns_audio_of_the_requested_length()
    {
        using var host = ComfyUiHost(Path.Combine(Stub.StubsDirectory, "comfyui"));

        var response = await host.Admin.PostAsJsonAsync("/local-api/audio/test", new { prompt = "Rain on a roof", durationSeconds = 2.5 });
        var audio = WorkerHost.Json(response).GetProperty("audio")[0];
        var wav = Convert.FromBase64String(audio.GetProperty("dataUrl").GetString()!.Split(',')[1]);

        Assert.Equal("audio/wav", audio.GetProperty("contentType").GetString());
        // A 16-bit mono WAV: the data length over the byte rate is the duration.
        Assert.Equal(2.5, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40)) / (double)BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(28)));
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Admin.PostAsJsonAsync("/local-api/audio/test", new { prompt = "Rain", durationSeconds = 0 })).StatusCode);
    }

    private static WorkerHost ComfyUiHost(string installDirectory) => new(settings: new()
    {
        ["ComfyUi:InstallDirectory"] = installDirectory,
        ["ComfyUi:BaseUrl"] = $"http://127.0.0.1:{Stub.FreePort()}/"
    });

    private static async Task<byte[]> ImageAsync(WorkerHost host, object request)
    {
        var response = await host.Admin.PostAsJsonAsync("/local-api/images/test", request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Exactly one image must come back, as a PNG data URL; the part after the comma is the
        // base64 payload.
        var dataUrl = WorkerHost.Json(response).GetProperty("images").EnumerateArray().Single().GetProperty("dataUrl").GetString()!;
        Assert.StartsWith("data:image/png;base64,", dataUrl);
        return Convert.FromBase64String(dataUrl.Split(',')[1]);
    }

    /// <summary>
    /// A PNG starts with an 8-byte signature, then the IHDR chunk's length and type, so width sits
    /// at byte 16 and height at byte 20, both big-endian.
    /// </summary>
    private static (int, int) PngSize(byte[] png)
        => (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
}
