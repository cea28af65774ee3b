/*
 * Plain settable counters for a room's statistics; unlike the other models it raises no change
 * notifications.
 */
namespace FenlaRex.Models;

public class RoomStats
{
    public int OnlineNum { get; set; }
    public int LikeNum { get; set; }
    public int CommentNum { get; set; }
    public int ShareNum { get; set; }
    public int ParticipantsNum { get; set; }
    public int InviteNum { get; set; }
}
