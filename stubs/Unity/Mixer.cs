// Stand-in for the game engine (UnityEngine.Audio): mixer groups a source can route to.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object { }
