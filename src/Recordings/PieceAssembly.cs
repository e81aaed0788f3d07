namespace Multipla.Recordings;

/// <summary>
/// The weight of one file and the part of it that has crossed the network so far. A fragment comes
/// exactly here, in the order it was marked at, or it does not come at all — so there is nothing
/// left behind that would still need to be put into place.
/// </summary>
internal sealed class PieceAssembly
{
    public PieceAssembly(long id, int totalBytes)
    {
        Id = id;
        // The whole announced size is reserved up front, so it must already have passed
        // FilePieces.IsValidSize.
        File = new byte[totalBytes];
    }

    public long Id { get; }
    public byte[] File { get; }
    public int Received { get; private set; }
    public bool IsComplete => Received == File.Length;
    public float Progress => (float)Received / File.Length;

    /// <summary>
    /// The assembly of the file — or null for a false size, the mark of another
    /// file once one of them was lost, or a fragment that did not come when it was meant to.
    /// </summary>
    public static PieceAssembly? Continue(PieceAssembly? current, long id, int fileBytes, int offset, byte[] piece)
    {
        // Offset 0 always starts a new assembly and discards the current one, so a file sent again
        // starts over. A false size starts none.
        PieceAssembly? assembly = offset == 0 ? (FilePieces.IsValidSize(fileBytes) ? new PieceAssembly(id, fileBytes) : null) : current;
        return assembly != null && assembly.Id == id && assembly.File.Length == fileBytes
               && assembly.TryAdd(offset, piece)
            ? assembly
            : null;
    }

    public bool TryAdd(int offset, byte[] piece)
    {
        // Pieces must arrive in order and not overrun the file. With 2000 bytes left, a 4000-byte
        // piece is refused.
        if (offset != Received || piece.Length == 0 || piece.Length > File.Length - Received) { return false; }
        System.Array.Copy(piece, 0, File, offset, piece.Length);
        Received += piece.Length;
        return true;
    }
}
