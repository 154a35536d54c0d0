/*
 * Declares two enums; EffectType's Vibrato and Tremolo take 1 and 2 after Base's explicit 0.
 */
namespace Pelrinor
{
    public enum EffectType
    {
        Base = 0,
        Vibrato,
        Tremolo
    }

    public enum MultiplyInput
    {
        None,
        Two,
        Three,
        Multi
    }
}
