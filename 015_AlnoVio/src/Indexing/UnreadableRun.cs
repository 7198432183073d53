namespace AlnoVio.Indexing;

/// <summary>A run the manifest names whose pages could not be read at open, and why.</summary>
public sealed record UnreadableRun(LsmRunDescriptor Descriptor, string Reason);
