using System;

namespace DRAVOLIN.Core;

/// <summary>
/// Per-team exploration grid.
/// Three states per cell — <see cref="ExploreState.Unexplored"/>, <see cref="ExploreState.Explored"/>,
/// <see cref="ExploreState.Visible"/> — so the minimap and other views can read the same grid.
/// The defaults are 288² cells of 5 m for a 1440 m world.
/// </summary>
public sealed class ExploredMap
{
    /// <summary>
    /// 720 m with 5 m cells is 2 × 720 / 5 = 288 cells per side, the constructor's default.
    /// </summary>
    public const float DefaultHalfWorld = 720f;
    public const float DefaultCell = 5f;

    /// <summary>Network code of an unexplored cell.</summary>
    public const byte UnexploredByte = 0;

    /// <summary>Network code of an explored cell.</summary>
    public const byte ExploredByte = 128;

    /// <summary>Network code of a visible cell.</summary>
    public const byte VisibleByte = 255;

    /// <summary>
    /// Row-major, indexed iz × Size + ix. Holds ExploreState values, not the network codes.
    /// </summary>
    private readonly byte[] _cells;

    /// <summary>Cells per side.</summary>
    public int Size { get; }

    /// <summary>Metres per cell, x and z.</summary>
    public float Cell { get; }

    /// <summary>Half the world extent the grid covers.</summary>
    public float HalfWorld => Size * Cell * 0.5f;

    /// <summary>New empty map.</summary>
    public ExploredMap(int size = 288, float cell = DefaultCell)
    {
        // At least one cell, so the grid is never empty and ExploredFraction never divides by
        // zero.
        Size = size < 1 ? 1 : size;
        // A zero, negative or NaN cell fails the test and falls back to the default.
        Cell = cell > 0f ? cell : DefaultCell;
        _cells = new byte[Size * Size];
    }

    /// <summary>
    /// A map sized to cover a map half-extent.
    /// </summary>
    public static ExploredMap ForMap(float halfWorld = DefaultHalfWorld, float cell = DefaultCell)
    {
        if (cell <= 0f) cell = DefaultCell;
        // Rounded up so the grid covers the whole extent. Example: half-world 721 gives 288.4, so
        // 289 cells, and HalfWorld then reads 722.5.
        return new ExploredMap((int)Math.Ceiling(2f * halfWorld / cell), cell);
    }

    /// <summary>
    /// Age all <see cref="ExploreState.Visible"/> cells to <see cref="ExploreState.Explored"/> at the
    /// start of a sight frame.
    /// </summary>
    public void BeginFrame()
    {
        // Each frame, Visible ages to Explored and the Reveal calls that follow mark Visible
        // again. Reveal without BeginFrame leaves cells Visible that are out of sight.
        for (int i = 0; i < _cells.Length; i++)
        {
            if (_cells[i] == (byte)ExploreState.Visible)
            {
                _cells[i] = (byte)ExploreState.Explored;
            }
        }
    }

    /// <summary>Mark cells under sight radius <paramref name="radius"/> at (<paramref name="x"/>, <paramref name="z"/>) as visible.</summary>
    public void Reveal(float x, float z, float radius)
    {
        // Written as !(radius > 0), so NaN is rejected too.
        if (!(radius > 0f)) return;
        float hw = HalfWorld;
        int ix0 = Clamp((int)Math.Floor((x - radius + hw) / Cell));
        int ix1 = Clamp((int)Math.Floor((x + radius + hw) / Cell));
        int iz0 = Clamp((int)Math.Floor((z - radius + hw) / Cell));
        int iz1 = Clamp((int)Math.Floor((z + radius + hw) / Cell));
        // The clamped bounds would land on the edge cells even for a circle wholly off the grid.
        // This return keeps those cells dark.
        if (x + radius < -hw || x - radius > hw || z + radius < -hw || z - radius > hw) return;
        for (int iz = iz0; iz <= iz1; iz++)
        {
            float cz = (iz + 0.5f) * Cell - hw;
            for (int ix = ix0; ix <= ix1; ix++)
            {
                // A cell is revealed when its centre is in sight, not any part of it.
                if (!FogRules.InSight((ix + 0.5f) * Cell - hw - x, cz - z, radius)) continue;
                _cells[iz * Size + ix] = (byte)ExploreState.Visible;
            }
        }
    }

    /// <summary>The <see cref="Reveal"/> for a sight kind's radius.</summary>
    public void RevealSight(float x, float z, SightKind kind) =>
        Reveal(x, z, FogRules.SightRadius(kind));

    /// <summary>State of the world cell containing (<paramref name="x"/>, <paramref name="z"/>); off-map is unexplored.</summary>
    public ExploreState StateAt(float x, float z)
    {
        if (!TryCell(x, z, out int ix, out int iz)) return ExploreState.Unexplored;
        return (ExploreState)_cells[iz * Size + ix];
    }

    /// <summary>State at cell indices, or <see cref="ExploreState.Unexplored"/> when out of range.</summary>
    public ExploreState StateOfCell(int ix, int iz)
    {
        if (ix < 0 || iz < 0 || ix >= Size || iz >= Size) return ExploreState.Unexplored;
        return (ExploreState)_cells[iz * Size + ix];
    }

    /// <summary>Cell indices for world (<paramref name="x"/>, <paramref name="z"/>); false when they fall off the grid.</summary>
    public bool TryCell(float x, float z, out int ix, out int iz)
    {
        float hw = HalfWorld;
        // Floor, not truncation: a point just below -HalfWorld gets -1 and is off the grid rather
        // than cell 0.
        ix = (int)Math.Floor((x + hw) / Cell);
        iz = (int)Math.Floor((z + hw) / Cell);
        return ix >= 0 && iz >= 0 && ix < Size && iz < Size;
    }

    /// <summary>
    /// <see cref="Size"/>² bytes for the network: Unexplored = 0, Explored = 128, Visible = 255.
    /// </summary>
    public byte[] ToBytes()
    {
        byte[] data = new byte[_cells.Length];
        ToBytes(data);
        return data;
    }

    /// <summary>
    /// <see cref="ToBytes()"/> into the caller's buffer, so the per-frame network path does not allocate.
    /// A <paramref name="buffer"/> shorter than <see cref="Size"/>² — or null — is left as it is and returns
    /// false.
    /// </summary>
    public bool ToBytes(byte[] buffer)
    {
        if (buffer == null || buffer.Length < _cells.Length) return false;
        for (int i = 0; i < _cells.Length; i++)
        {
            byte c = _cells[i];
            // The network codes are chosen here per state, so they do not depend on the enum's
            // numbers.
            buffer[i] = c == (byte)ExploreState.Visible ? VisibleByte : c == (byte)ExploreState.Explored ? ExploredByte : UnexploredByte;
        }

        return true;
    }

    /// <summary>Share of cells that are explored or visible.</summary>
    public float ExploredFraction
    {
        get
        {
            int n = 0;
            for (int i = 0; i < _cells.Length; i++)
            {
                if (_cells[i] != (byte)ExploreState.Unexplored) n++;
            }

            // The divisor is never zero, since the constructor makes at least one cell.
            return (float)n / _cells.Length;
        }
    }

    /// <summary>Forget all cells.</summary>
    public void Reset() => Array.Clear(_cells, 0, _cells.Length);

    private int Clamp(int i) => i < 0 ? 0 : i >= Size ? Size - 1 : i;
}
