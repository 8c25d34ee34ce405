using System;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    /// <summary>A visitor's movement at a door, stored as a Moviments row by AddMoveDB.</summary>
    public class VisitorMoviments
    {
        public string IdVisitor { get; set; }
        public int Number { get; set; }
        public DateTime MovimentDate { get; set; }
        public string MovimentType { get; set; } = "";
        public string MovimentsDirectionType { get; set; } = "";
        public string InfoString { get; set; } = "";
        public string IdDevice { get; set; }
        public int IdDoor { get; set; }

        /// <summary>True when a movement of that visitor number at that very date is already stored.</summary>
        public bool IsDuplicatedMovementLog(int number, DateTime movimentDate)
        {
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM Moviments WHERE number = @number AND movimentDate = @date AND idVisitors IS NOT NULL",
                                                   "@number", number, "@date", movimentDate)) > 0;
        }

        public void AddMoveDB()
        {
            Moviments.AddMoviment(null, IdVisitor, Number, MovimentDate, MovimentType, MovimentsDirectionType, IdDevice, IdDoor, InfoString);
        }
    }
}
