namespace DRAVOLIN.Core;

/// <summary>One block of the credits: a heading and the lines under it.</summary>
public readonly struct CreditsSection
{
    /// <summary>
    /// The heading drawn above the lines.
    /// </summary>
    public readonly string Title;

    /// <summary>The lines under the heading, first to last.</summary>
    public readonly string[] Lines;

    /// <summary>
    /// With params, a caller passing no lines gets an empty array. A caller passing an array gets
    /// that same array stored.
    /// </summary>
    public CreditsSection(string title, params string[] lines)
    {
        Title = title;
        // This stores the caller's array, not a copy. Readonly stops the field being reassigned,
        // not its entries being changed.
        Lines = lines;
    }
}

/// <summary>
/// What the credits screen says. Pure strings; the view lays them out.
/// </summary>
public static class CreditsRules
{
    /// <summary>The screen's own title line.</summary>
    public const string Title = "Credits";

    /// <summary>Who wrote the score.</summary>
    public const string MusicAuthor = "Kevin MacLeod (incompetech.com)";

    /// <summary>The tracks, between middots.</summary>
    public const string MusicTitles = "Neo Western · Western Streets · Truth in the Stones · Cambodean Odessy · Dentaneosuchus Hunt · Sauropod Spotting";

    /// <summary>The licence the score ships under.</summary>
    public const string MusicLicence = "Licensed under Creative Commons: By Attribution 4.0 (creativecommons.org/licenses/by/4.0)";

    /// <summary>Every block of the screen, in the order it reads.</summary>
    public static readonly CreditsSection[] Sections = new[]
    {
        new CreditsSection("Game", "Front & Fort: Silver Valley", "A game by BrateLor"),
        new CreditsSection("Music", MusicAuthor, MusicTitles, MusicLicence),
        new CreditsSection("3D art", "Synty Studios – POLYGON Western, POLYGON Generic"),
        new CreditsSection("Animation and animals", "Quaternius (quaternius.com) – Universal Animation Library 1 and 2, Ultimate Animated Animal Pack. CC0.", "PolyOne – Free Pack Lowpoly Animal, colours our own."),
        new CreditsSection("Sound", "Kenney (kenney.nl) – RPG Sounds, Impact Sounds. CC0.", "Guns: The Free Firearm Sound Library and Still North Media (Ben Jaszczak, Brian Nelson, Kevin Heras, Matthew Nanney); Thimras, zer0_sol, Vehicle (OpenGameArt.org); mikewest, Dredile, Guy_Personface, ajoyce86, C-V, sentryx86, Nox_Sound, neilsher, gagglepod (Freesound.org). CC0.", "Voices: unfa, Reitanna, egomassive, Caoimhe_s1 (Freesound.org). CC0."),
        new CreditsSection("Technology", "Unity 6 · Fish-Networking"),
        new CreditsSection("Thank you", "To everyone who played the test builds and sent a report."),
    };
}
