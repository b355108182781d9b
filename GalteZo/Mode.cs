/*
 * The two top-level states of the game, playing a track or editing it.
 */
namespace GalteZo {
    public enum Mode { Playing, Editing };
}
