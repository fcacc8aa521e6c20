/*
 * Plays a second player against the server side of the mod. Guest builds request packages as a
 * remote client would, hands them to the routed RPC handler as coming from its peer, and reads the
 * last reply sent back to that peer. The tests check that others see the belt a guest wears, that
 * the server drops requests naming another player's character or belt, that a repeated transaction
 * id gets its first answer again, that a stale revision is refused, and that a leaving guest's
 * belt contents fall to the ground when keeping them on logout is off.
 */
using System;
using System.Linq;
using UtilityBelt;
using Xunit;

namespace OdinsBelt.Tests;

public class PlayersTests
{
    // What the second player's client sends: the request, its character, and the belts it holds.
    sealed class Guest
    {
        public readonly ZNetPeer Peer;
        public readonly Player Character;
        /// <summary>
        /// A fresh GUID per guest, sent as this guest's belt identity in every request.
        /// </summary>
        public readonly string Belt = Guid.NewGuid().ToString("N");
        readonly Session session;
        public Guest(Session session, long uid = 7001)
        {
            this.session = session;
            (Peer, Character) = session.Host.Join(uid, "guest-machine", 202020202);
        }
        /// <summary>
        /// Counts the replies sent to this peer. Send compares the count before and after a request
        /// to spot a new reply.
        /// </summary>
        public int Answers => Peer.m_rpc.m_sent.Count(sent => sent.Method == "selbedor.odinsbelt.reply");
        public (bool Accepted, BeltInventory State, string Receipt, string Message) Send(int action, string tx = null, long revision = 0, int slot = 0, string payload = "", string belt = null, ZDOID? character = null, bool wearing = false)
        {
            var pkg = new ZPackage();
            // The field order, including the belt identity written twice and the trailing empty
            // string, has to match what the mod's handler reads. A missing transaction id becomes
            // a fresh GUID.
            pkg.Write(action); pkg.Write(character ?? Character.GetZDOID()); pkg.Write(tx ?? Guid.NewGuid().ToString("N")); pkg.Write(revision); pkg.Write(slot); pkg.Write(payload);
            pkg.Write(belt ?? Belt); pkg.Write(belt ?? Belt); pkg.Write(wearing ? Belt : ""); pkg.Write("");
            int before = Answers;
            ZRoutedRpc.instance.HandleRoutedRPC(Peer.m_uid, "selbedor.odinsbelt.request", new ZPackage(pkg.GetArray()));
            // Waits up to 100 rounds of 0.1 s of game time plus 10 ms of real time. With no new
            // reply, Send returns default, which the tests take to mean the request was refused.
            for (int frame = 0; frame < 100 && Answers == before; frame++) { session.Do("wait 0.1"); System.Threading.Thread.Sleep(10); }
            if (Answers == before) return default;
            var reply = Peer.m_rpc.m_sent.Last(sent => sent.Method == "selbedor.odinsbelt.reply").Package;
            // Skips the reply's leading long and string, then reads the accepted flag, the encoded
            // belt state, the receipt and the message.
            reply.ReadLong(); reply.ReadString();
            return (reply.ReadBool(), BeltInventory.Decode(reply.ReadString()), reply.ReadString(), reply.ReadString());
        }
        public string Store(string prefab, int slot, string tx = null, long revision = 0)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            var answer = Send(1, tx, revision, slot, BeltInventory.PackItem(item));
            // Reports the prefab that is now in the slot, so a replayed transaction shows the
            // earlier item.
            return answer.Accepted ? "stored " + BeltInventory.Prefab(answer.State.Get(slot)) : answer.Message;
        }
    }

    [Fact]
    public void OthersSeeTheBeltThatASecondPlayerWears()
    {
        using var session = new Session();
        var guest = new Guest(session);
        Assert.True(guest.Send(0).Accepted);
        Assert.Equal("stored Wishbone", guest.Store("Wishbone", 1));
        var belt = ObjectDB.instance.GetItemPrefab("OdinsBelt").GetComponent<ItemDrop>().m_itemData.Clone();
        guest.Character.GetInventory().AddItem(belt);
        guest.Character.EquipItem(belt);
        guest.Send(0, wearing: true);
        var shown = session.Do("wait 1", "show");
        Assert.Contains("Belt model on player 202020202: Shared Sailing Progression leather band", shown);
        // The host player's inventory is empty and has no effects from the guest's belt.
        Assert.Contains("Inventory:\nStatus effects: none", shown);
        Assert.Contains("Belt model on player 101010101: none", shown);
        guest.Character.UnequipItem(belt);
        Assert.Contains("Belt model on player 202020202: none", session.Do("wait 1", "show"));
    }

    [Fact]
    public void TheServerRefusesRequestsThatAreNotTheSendersToMake()
    {
        using var session = Session.Belted("", "Wishbone");
        var guest = new Guest(session);
        var owned = Player.m_localPlayer.GetInventory().GetAllItems().Single(i => i.m_equipped);
        guest.Send(0);
        int answers = guest.Answers;
        Assert.Equal(default, guest.Send(0, character: Player.m_localPlayer.GetZDOID()));
        Assert.Equal(default, guest.Send(0, belt: BeltNetwork.Identity(owned)));
        // Neither forged request got any reply.
        Assert.Equal(answers, guest.Answers);
        var tx = Guid.NewGuid().ToString("N");
        Assert.Equal("stored Wishbone", guest.Store("Wishbone", 1, tx));
        // The same transaction id returns the first result, Wishbone, and stores no Demister.
        Assert.Equal("stored Wishbone", guest.Store("Demister", 1, tx));
        // Revision 0 is stale once the first store has raised it.
        Assert.Equal("Belt changed. Please try again.", guest.Store("Demister", 2));
        var state = guest.Send(0).State;
        // Only the first store took effect, leaving revision 1 and a single Wishbone.
        Assert.Equal((1L, "Wishbone"), (state.Revision, string.Join(",", state.Inventory.GetAllItems().Select(BeltInventory.Prefab))));
    }

    [Fact]
    public void APlayerWhoLeavesLeavesTheContentsWhereTheyStood()
    {
        using var session = new Session("[Server]\nKeep belt on logout = false\n");
        var guest = new Guest(session);
        guest.Send(0);
        guest.Store("Wishbone", 1);
        session.Host.Leave(guest.Peer, guest.Character);
        // The guest stood at 5,30,5, and the Wishbone lies at 5,31,5.
        Assert.Contains("In the world: Wishbone x1 at 5, 31, 5", session.Do("wait 1", "show"));
        // Once the guest has left, a request from its peer gets no reply.
        Assert.Equal(default, guest.Send(0));
    }
}
