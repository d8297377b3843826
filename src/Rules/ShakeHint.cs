namespace Presents.Rules;

// Sent as a byte; Growl is last because HintText reads anything unknown as a growl.
internal enum ShakeHint : byte { Jingle, Thud, Rattle, Growl }
