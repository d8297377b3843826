// Stand-in for the game engine's native collections (Unity.Collections): the allocator labels buffers take.
namespace Unity.Collections;

public enum Allocator { Temp }
