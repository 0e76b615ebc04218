// Stand-in for the game's own build of MonoGame: its SoundEffectInstance takes a loop count, where the
// MonoGame package only has IsLooped. A count above zero loops until the sound is stopped.
namespace Microsoft.Xna.Framework.Audio;

public static class SoundEffectInstanceLoopCount
{
    extension(SoundEffectInstance instance)
    {
        public int LoopCount
        {
            get => instance.IsLooped ? int.MaxValue : 0;
            set => instance.IsLooped = value > 0;
        }
    }
}
