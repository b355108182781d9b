namespace GalteZo
{
    // The start of the game: the engine opens on the Warning screen.
    static class Program
    {
        static void Main()
        {
            // MonoGame creates graphics resources on the main thread only: update on it too.
            GalteZoGame.useMultithreading = false;
            // Tracks, AI files and settings are opened beside the executable.
            System.Environment.CurrentDirectory = System.AppContext.BaseDirectory;
            // Run returns when the game exits; the using block then disposes the game and its
            // resources.
            using (GalteZoGame game = new GalteZoGame(new GalteZo(new Warning()), 2))
            {
                game.Run();
            }
        }
    }
}
