/*
 * Checks keys kept in belt slots. A stored key opens its door only while the belt is worn, a key
 * the door uses up leaves its slot, a right-clicked key or a prefab added by config goes to a
 * keyring slot, and a lock that uses up its key ignores the belt while a transfer is in flight.
 */
using Xunit;

namespace OdinsBelt.Tests;

public class KeyTests
{
    [Fact]
    public void AKeptKeyOpensItsDoorOnlyWhileTheBeltIsWorn()
    {
        using var session = Session.Belted("", "CryptKey");
        session.Do("store CryptKey 11");
        Assert.Contains("The crypt_door opens.", session.Do("door crypt_door"));
        Assert.Contains("slot 11: CryptKey", session.Show());
        // The right click takes the belt off, so the same key no longer opens the door.
        Assert.Contains("The crypt_door is locked.", session.Do("rclick OdinsBelt", "door crypt_door"));
    }

    [Fact]
    public void AUsedUpKeyLeavesTheBelt()
    {
        using var session = Session.Belted("", "HildirKey_forestcrypt", "Resin");
        session.Do("store HildirKey_forestcrypt 12");
        Assert.Contains("The hildir_door opens.", session.Do("door hildir_door"));
        var shown = session.Show();
        Assert.Contains("slot 12: empty", shown);
        Assert.Contains("Resin x1", shown);
        // The used-up key is gone from the belt, so the door stays locked.
        Assert.Contains("The hildir_door is locked.", session.Do("door hildir_door"));
    }

    [Fact]
    public void KeysTheModDoesNotListGoOnTheKeyring()
    {
        using var session = Session.Belted("[Server]\nAdditional key prefabs = Resin\n", "TowerKey", "Resin");
        // Right-clicking each item files it into the keyring slots 11 and 12.
        var shown = session.Do("rclick TowerKey", "rclick Resin", "show");
        Assert.Contains("slot 11: TowerKey", shown);
        Assert.Contains("slot 12: Resin", shown);
        Assert.Contains("The tower_door opens.", session.Do("door tower_door"));
    }

    [Fact]
    public void ALockThatUsesItsKeyIgnoresTheBeltWhileATransferIsInFlight()
    {
        using var session = Session.Belted("", "HildirKey_forestcrypt", "Wishbone");
        session.Do("store HildirKey_forestcrypt 11", "store Wishbone 1");
        // Starts a transfer by hand, so the first try at the door finds it in flight. The second
        // try comes after the Settle that follows every action.
        Assert.True(UtilityBelt.BeltNetwork.Request(6, 1));
        Assert.Contains("The hildir_door is locked.", session.Do("door hildir_door"));
        Assert.Contains("The hildir_door opens.", session.Do("door hildir_door"));
    }
}
