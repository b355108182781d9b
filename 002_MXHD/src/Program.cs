namespace GalteZo
{
    // The start of the game: the engine opens on the Warning screen.
    static class Program
    {
        static void Main()
        {
            using (GalteZoGame game = new GalteZoGame(new GalteZo(new Warning()), 2))
            {
                game.Run();
            }
        }
    }
}
