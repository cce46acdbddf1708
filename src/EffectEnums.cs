/*
 * Declares two enums of named options, BlindCue and ItemVFXFit, with no code of their own.
 */
namespace CustomEffects
{
    public enum BlindCue
    {
        Both,
        Sound,
        Visual,
        None,
    }

    public enum ItemVFXFit
    {
        Stretch,
        Original,
        Mesh,
        Bounds,
        Auto,
        Blade,
    }
}
