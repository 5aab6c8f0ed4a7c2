/*
 * Carries a message text with an integer level.
 */
namespace LormeDor.Front.Plugins.SousChef.Transport
{
    public class MessageRequest
    {
        public string Message { get; set; }

        public int Level { get; set; }
    }
}
