/*
 * Builds the single UTF-8 text line that carries one movement to the clients.
 */
using System.Text;

namespace TCP_Messages.ServerToClientMessages
{
    /// <summary>
    /// A movement sent to the clients: one UTF-8 line, "OnlineMoviments_SC|" and the ten values
    /// joined by '|'.
    /// </summary>
    public class OnlineMoviments_SC
    {
        private readonly object[] _values;

        public string IdMovimentType { get; set; }

        public OnlineMoviments_SC() : this("", "", "", "", "", "", "", "", "", 0)
        {
        }

        public OnlineMoviments_SC(string movimentDate, string number, string name, string movimentTypeStr, string deviceName,
                                  string doorName, string movimentDirectionStr, string infoString, string idMovimentType, int idDoor)
        {
            // The order here is the field order of the line. The parameterless constructor, for
            // example, gives "OnlineMoviments_SC" followed by ten '|' and then "0".
            _values = new object[] { movimentDate, number, name, movimentTypeStr, deviceName, doorName, movimentDirectionStr, infoString, idMovimentType, idDoor };
            IdMovimentType = idMovimentType;
        }

        public byte[] GetByteListFromObject()
        {
            // The trailing newline ends the message, so a client reading lines gets one movement
            // per line.
            return Encoding.UTF8.GetBytes("OnlineMoviments_SC|" + string.Join("|", _values) + "\n");
        }
    }
}
