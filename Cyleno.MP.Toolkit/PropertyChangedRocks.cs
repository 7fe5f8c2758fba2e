using System.ComponentModel;

namespace Cyleno.MP.Toolkit
{
    public static class PropertyChangedRocks
    {
        /// <summary>Raises the event, when it has handlers, for the sender's property.</summary>
        public static void Notify(this PropertyChangedEventHandler handler, object sender, string propertyName)
        {
            if (handler != null)
                handler(sender, new PropertyChangedEventArgs(propertyName));
        }
    }
}
