namespace ElvaVik.Codec.Abstractions;

/// <summary>Ein kodiertes Bild, so wie es empfangen wurde.</summary>
public sealed record EncodedFrame(byte[] Data, bool IsKeyframe, long Timestamp);
