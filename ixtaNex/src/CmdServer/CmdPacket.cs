/*
 * Defines a serializable command message that carries an argument array, a state code and a text
 * message between processes. sendCmd wraps the packet as the payload of an IpcPacket with two zero
 * header values, and receiveCmd casts the received payload back to a CmdPacket. A new packet
 * always starts in REQUEST with a placeholder message. Afterwards setState moves it through
 * RUNNING, SUCCESS or FAILURE. ToString renders each state differently.
 */
using ixtaNex.Ipc;

namespace ixtaNex.CmdServer
{
    [System.Serializable]
    public class CmdPacket
    {
        public const int REQUEST = 0;
        public const int RUNNING = 1;
        public const int SUCCESS = 2;
        public const int FAILURE = 3;
        // The names the server code uses for the same states.
        public const int STATE_SEG = RUNNING;
        public const int STATE_IDLE = SUCCESS;
        public const int STATE_ERROR = FAILURE;

        public string[] args;
        public int state;
        public string message;

        public CmdPacket(string[] args)
        {
            // Null or empty args are rejected here, because ToString in the REQUEST state joins
            // every element of args.
            if (args == null || args.Length == 0)
            {
                throw new System.ArgumentException("Invalid Command, empty args");
            }

            this.args = args;

            setState(REQUEST, "**");
        }

        public static CmdPacket receiveCmd(IpcPipe pipe)
        {
            IpcPacket p = IpcPacket.receive(pipe);
            // The cast throws if the received payload is some other type.
            return (CmdPacket)p.getPayload();
        }

        public static void sendCmd(IpcPipe pipe, CmdPacket cmd)
        {
            IpcPacket p = new IpcPacket(0, 0, cmd);
            pipe.Send(p);
        }

        public CmdPacket setState(int newState, string message)
        {
            state = newState;
            this.message = message;
            // Returning this lets a caller set the state and pass the packet on in one expression.
            return this;
        }

        public bool isRunning()
        {
            return state == RUNNING;
        }

        public string getMessage()
        {
            return message;
        }

        public override string ToString()
        {
            // For example, args {"a","b"} in REQUEST gives "Request: a, b". SUCCESS with an empty
            // message gives "Command successful", and with "x" gives "Command successful, x". Any
            // state outside 0..3 throws.
            switch (state)
            {
                case REQUEST:
                    string s = "Request: ";
                    for (int j = 0; j < args.Length; j++)
                    {
                        if (j > 0)
                            s += ", ";
                        s += args[j];
                    }
                    return s;
                case RUNNING:
                    return message;
                case SUCCESS:
                    return "Command successful" + (string.IsNullOrEmpty(message) ? "" : (", " + message));
                case FAILURE:
                    return "Command failed, " + message;
                default:
                    throw new System.ArgumentException("Invalid state: " + state);
            }
        }

    }
}
