/*
 * Adds unit orders to a combat Command. Each extension method builds one UnitCommand for a single
 * unit id, fills exactly one order part (move, attack, primary target or cancel), and appends it
 * to cmd.unitCommands, so orders keep the sequence in which the methods were called.
 */
using game.combat.comms; //for Coord class
using client = game.combat.comms.client;


namespace Game.Comms.Combat
{
    public static class BattleCommandExtentions
    {
        public static void AddMoveCommand(this client.Command cmd, int entityId, int xPos, int yPos, float direction,
            bool strafe) {
            client.UnitCommand g = new client.UnitCommand();
            g.unit = entityId;
            g.move = new client.Move();
            g.move.pos = new Coord();
            g.move.strafe = strafe;
            g.move.pos.x = xPos;
            g.move.pos.y = yPos;
            // Positive infinity means no facing was given, so direction is left unset while
            // position and strafe are still filled.
            if (!float.IsPositiveInfinity(direction)) {
                g.move.direction = direction;
            }
            cmd.unitCommands.Add(g);
        }

        public static void AddAttackCommand(this client.Command cmd, int srcId, int targetId) {
            client.UnitCommand g = new client.UnitCommand();
            g.attack = new client.Attack();
            g.attack.target = targetId;
            g.unit = srcId;
            cmd.unitCommands.Add(g);
        }

        public static void AddPrimaryTargetCommand(this client.Command cmd, int srcId, int targetId) {
            client.UnitCommand g = new client.UnitCommand();
            g.primaryTarget = new client.PrimaryTarget();
            g.primaryTarget.target = targetId;
            g.unit = srcId;
            cmd.unitCommands.Add(g);
        }

        /// <summary>
        /// A rotation-only order: the Move gets a direction and strafe flag but no position, unlike
        /// AddMoveCommand, and strafe defaults to true.
        /// </summary>
        public static void AddRotationCommand(this client.Command cmd, int entityId, float direction,
            bool strafe = true) {
            client.UnitCommand g = new client.UnitCommand();
            g.unit = entityId;
            client.Move move = new client.Move();
            move.direction = direction;
            move.strafe = strafe;
            g.move = move;
            cmd.unitCommands.Add(g);
        }

        public static void AddCancelCommand(this client.Command cmd, int entityId) {
            client.UnitCommand g = new client.UnitCommand();
            g.cancelAction = new client.CancelAction();
            g.unit = entityId;
            cmd.unitCommands.Add(g);
        }
    }
}
