namespace Multipla.Recordings;

/// <summary>
/// The order by which recordings weighing several megabytes cross the network in
/// 4-kilobyte fragments, and two bounds that guard against false information.
/// </summary>
internal static class FilePieces
{
    /// <summary>The size of one piece.</summary>
    public const int PieceBytes = 4000;

    /// <summary>
    /// The largest size an offer may announce, 67,108,864 bytes. Each assembler reserves the whole
    /// announced size at once, so this caps that reservation; at 4000 bytes a piece it is 16,778
    /// pieces.
    /// </summary>
    public const int MaxFileBytes = 64 * 1024 * 1024;

    /// <summary>
    /// The offer announces the size that each assembler reserves beforehand — false sizes must not be believed.
    /// </summary>
    public static bool IsValidSize(int fileBytes) => fileBytes > 0 && fileBytes <= MaxFileBytes;

    /// <summary>Whether a piece fits in what the announced size reserves and the length fits the offset.</summary>
    public static bool IsValid(int fileBytes, int offset, int length) =>
        IsValidSize(fileBytes) && length > 0 && length <= PieceBytes
        && offset >= 0 && offset <= fileBytes - length;

    /// <summary>The length of the piece that begins at the offset; only the last piece of the file is shorter.</summary>
    public static int LengthAt(int fileBytes, int offset) => System.Math.Min(PieceBytes, fileBytes - offset);
}
