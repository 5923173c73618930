using System.Text.Json;
using SimSwitch.Core.Services;
using SimSwitch.Display;
using SimSwitch.Display.NvApi;

namespace SimSwitch.Tests;

public class DisplayTests
{
    private static GridTopologySerializable SurroundGrid(params uint[] displayIds) => new()
    {
        Rows = 1,
        Columns = displayIds.Length,
        ResolutionWidth = 5760,
        ResolutionHeight = 1080,
        ColorDepth = 32,
        Frequency = 60,
        ImmersiveGaming = true,
        Displays = displayIds.Select(id => new GridTopologyDisplaySerializable { DisplayId = id, OverlapX = -20 }).ToArray()
    };

    [Fact]
    public void SavedGridTopology_RoundTripsThroughTheDriverStruct_AndBadDataIsRejected()
    {
        var json = JsonSerializer.Serialize(new[] { SurroundGrid(11, 12, 13) });
        Assert.True(GridTopologySerializable.TryDeserialize(json, out var grids, out var error), error);

        var back = GridTopologySerializable.FromNative(grids[0].ToNative());
        // Comparing the JSON forms checks every serialised field at once after the trip through
        // ToNative and FromNative.
        Assert.Equal(JsonSerializer.Serialize(grids[0]), JsonSerializer.Serialize(back));

        var wrongShape = SurroundGrid(11, 12, 13);
        wrongShape.Columns = 2;
        var noId = SurroundGrid(11, 0);
        // Rejected inputs: null, empty, malformed JSON, an empty array, columns that do not match
        // the display count, and a display id of 0; each must give an empty list and an error
        // asking for a re-capture.
        foreach (var bad in new[] { null, "", "{not json", "[]", JsonSerializer.Serialize(new[] { wrongShape }), JsonSerializer.Serialize(new[] { noId }) })
        {
            Assert.False(GridTopologySerializable.TryDeserialize(bad, out var none, out var reason));
            Assert.Empty(none);
            Assert.Contains("Re-capture", reason);
        }
    }

    [Fact]
    public void BuildIndividualGrids_SplitsSurroundIntoOneGridPerDisplay_AndHasSurroundGridMatchesShape()
    {
        var surround = SurroundGrid(11, 12, 13).ToNative();
        var single = new GridTopologySerializable
        {
            Rows = 1, Columns = 1, ResolutionWidth = 1920, ResolutionHeight = 1080,
            Displays = [new GridTopologyDisplaySerializable { DisplayId = 20 }]
        }.ToNative();

        // Arguments 1, 3, 3 match the surround grid's rows, columns and display count; with zeros
        // any surround grid matches, yet a lone single-display grid does not.
        Assert.True(NvidiaDisplayManager.HasSurroundGrid([single, surround], 1, 3, 3));
        Assert.True(NvidiaDisplayManager.HasSurroundGrid([surround], 0, 0, 0));
        Assert.False(NvidiaDisplayManager.HasSurroundGrid([surround], 1, 2, 0));
        Assert.False(NvidiaDisplayManager.HasSurroundGrid([single], 0, 0, 0));

        var split = NvidiaDisplayManager.BuildIndividualGrids([surround, single]);

        Assert.Equal(new uint[] { 11, 12, 13, 20 }, split.Select(g => g.Displays[0].DisplayId));
        Assert.All(split, g => Assert.Equal((1u, 1u, 1u), (g.Rows, g.Columns, g.DisplayCount)));
        // Split grids keep the surround's full 5760 width rather than dividing it by the display
        // count.
        Assert.All(split.Take(3), g => Assert.Equal(5760u, g.DisplaySettings.Width));
        // Overlap is reset to 0 in each single-display grid.
        Assert.Equal(0, split[0].Displays[0].OverlapX);
        Assert.NotSame(split[0].Displays, split[1].Displays);
    }

    [Fact]
    public async Task CallGate_NestsOnOneFlow_BlocksOtherFlows_AndReleasesOnDispose()
    {
        Task<bool> OtherFlowEnters()
        {
            // Suppressing flow keeps Task.Run from inheriting the caller's execution context, so
            // it counts as another flow and must wait for the gate.
            using (ExecutionContext.SuppressFlow())
            {
                return Task.Run(() =>
                {
                    using var lease = DisplayCallGate.TryEnter(TimeSpan.FromMilliseconds(200), "other");
                    return lease != null;
                });
            }
        }

        using (var outer = DisplayCallGate.TryEnter(TimeSpan.FromSeconds(1), "outer"))
        {
            Assert.NotNull(outer);
            // A zero timeout still succeeds because the gate is already held by this same flow.
            using (var nested = DisplayCallGate.TryEnter(TimeSpan.Zero, "nested"))
                Assert.NotNull(nested);

            Assert.True(DisplayCallGate.IsBusy);
            // The other flow gives up after its 200 ms wait while the outer lease is held.
            Assert.False(await OtherFlowEnters());
        }

        Assert.False(DisplayCallGate.IsBusy);
        Assert.True(await OtherFlowEnters());
    }

    [Fact]
    public void CaptureCurrentState_ReadsTheMonitorsAndDescribesAnExtendedLayout()
    {
        var config = new DisplayService().CaptureCurrentState();

        Assert.False(config.IsMosaicEnabled);
        Assert.Equal(["Center", "Side"], config.Monitors.Select(m => m.FriendlyName));
        Assert.Equal((2560, 1440, 144, true), (config.Monitors[0].ResolutionWidth, config.Monitors[0].ResolutionHeight,
            config.Monitors[0].RefreshRate, config.Monitors[0].IsPrimary));
        Assert.Equal(2560, config.Monitors[1].PositionX);
        Assert.Equal("Extended | Center 2560x1440 [Primary], Side 1920x1080", config.Description);
        Assert.False(string.IsNullOrEmpty(config.SerializedPathInfos));
    }
}
