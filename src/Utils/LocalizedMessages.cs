using System.Globalization;
using System.Resources;

namespace Intel.SBA.Utils
{
    public enum MessagesId
    {
        UnhandledException,
        ServiceRestartMessage,
        ServiceDescription,
        ServiceStart,
        ServiceStop,
        ServiceHostStartError
    }

    public enum NonLocalizedMessagesId
    {
        NonlocalizedLoggerInit
    }

    /// <summary>
    /// The texts of Messages.resx, in Culture or in the invariant culture.
    /// </summary>
    public static class LocalizedMessages
    {
        private static readonly ResourceManager Messages = new ResourceManager("Intel.SBA.Utils.Messages", typeof(LocalizedMessages).Assembly);

        public static CultureInfo Culture { get; set; }

        public static string GetMessage(MessagesId messageId)
        {
            return Messages.GetString(messageId.ToString(), Culture);
        }

        public static string GetUnlocalizedMessage(MessagesId messageId)
        {
            return Messages.GetString(messageId.ToString(), CultureInfo.InvariantCulture);
        }

        public static string GetMessage(NonLocalizedMessagesId messageId)
        {
            return Messages.GetString(messageId.ToString(), CultureInfo.InvariantCulture);
        }
    }
}
