/*
 * Names one-byte message type codes, Hello through Challenge, with values 1 to 13.
 */
namespace Knautschzone.Server;

internal enum Msg : byte
{
    Hello = 1,
    Welcome = 2,
    Reject = 3,
    PlayerJoined = 4,
    PlayerLeft = 5,
    Chat = 6,
    Damage = 7,
    Reset = 8,
    Ping = 9,
    Pong = 10,
    Kick = 11,
    ServerMessage = 12,
    Challenge = 13,
}
