// Stand-in for the maker's TormeraComponents: app info, the login data, the events facade and the
// sign-in / session service. A notifier session opens only while the server answers file exists.
namespace TormeraComponents
{
    public class TormeraInfo
    {
        public static readonly TormeraInfo Instance = new TormeraInfo();

        public string AppVersion { get; set; }
        public string Language { get; set; }
        public string JabberId { get; set; }
    }

    public class TormeraLoginDataModel
    {
        public static readonly TormeraLoginDataModel Instance = new TormeraLoginDataModel();

        public string LoginedUsername { get; set; }
    }
}

namespace TormeraComponents.TormeraEvents
{
    using ManagedConfig;

    public static class TormeraEventsFacade
    {
        public static void InitInstance(ICommonConfig commonConfig, bool isTray)
        {
        }
    }
}

namespace TormeraComponents.TormeraServerAPI
{
    using System;
    using System.IO;
    using ManagedConfig;

    /// <summary>
    /// The login the server API is set up with.
    /// </summary>
    public interface ITormeraLogin
    {
        bool createNewNotifierSession();
    }

    public static class TormeraServerBaseAPI
    {
        /// <summary>
        /// Throws InvalidOperationException when the server cannot be reached.
        /// </summary>
        public static void InitializeServerAPI(ITormeraConfig config, ITormeraLogin login)
        {
            if (!File.Exists(Dialog_API.ServerAnswers.FilePath))
            {
                throw new InvalidOperationException("server unreachable");
            }
        }
    }
}

namespace TormeraComponents.TormeraSessions
{
    using System.IO;
    using BelsaTra.Utils;
    using ManagedConfig;

    public class TormeraSession
    {
        public static readonly TormeraSession Instance = new TormeraSession();

        private string name;

        public void InitializeTormeraSessionInstance(ITormeraConfig config, string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Opens a notifier session for the user; false when the server cannot be reached.
        /// </summary>
        public bool CreateNotifierSession(string username)
        {
            bool open = File.Exists(Dialog_API.ServerAnswers.FilePath);
            Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Session " + name + ": notifier session for '" + username + "' " + (open ? "opened" : "not opened, no server"));
            return open;
        }

        public void CloseTormeraSessions()
        {
            Logger.Instance().PrineVikLog(LogLevels.logDEBUG, "Session " + name + ": closed");
        }
    }
}
