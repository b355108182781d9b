// Stand-in for XNA's Microsoft.Xna.Framework.Storage, which MonoGame lacks. Only the members the game calls.
// A storage container is a folder in the user's data directory and its files are real files; the device is
// always there and the asynchronous calls complete at once, calling the callback as XNA would.
using System;
using System.IO;
using System.Threading;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        class Result : IAsyncResult
        {
            internal string containerName;
            public object AsyncState { get; set; }
            public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }

        static IAsyncResult Complete(Result result, AsyncCallback callback)
        {
            if (callback != null) {
                callback(result);
            }
            return result;
        }

        public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
        {
            return Complete(new Result { AsyncState = state }, callback);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return new StorageDevice();
        }

        public bool IsConnected { get { return true; } }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            return Complete(new Result { AsyncState = state, containerName = displayName }, callback);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SavedGames", ((Result)result).containerName);
            Directory.CreateDirectory(folder);
            return new StorageContainer(folder);
        }
    }

    public class StorageContainer
    {
        readonly string folder;

        internal StorageContainer(string folder)
        {
            this.folder = folder;
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(folder, file));
        }

        public Stream OpenFile(string file, FileMode mode)
        {
            return File.Open(Path.Combine(folder, file), mode);
        }
    }
}
