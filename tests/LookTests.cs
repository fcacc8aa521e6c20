/*
 * Checks what the belt makes seen. The tests cover status effects that follow slot switches,
 * wearing, death and config; the lantern light's settings; the parts of the worn belt model; the
 * dropped belt's model and collider; and an item prefab dressed by Tailwind visuals. Several tests
 * log out and Restart with a new config section, so each phase starts from the state that the
 * previous phase left behind.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace OdinsBelt.Tests;

public class LookTests
{
    [Fact]
    public void EffectsFollowTheSwitchesAndTheWornBelt()
    {
        var session = Session.Belted("", "Wishbone", "Demister", "BeltStrength");
        Assert.Contains("Status effects: Wishbone, Demister, BeltStrength", session.Do("store Wishbone 1", "store Demister 2", "store BeltStrength 3", "show"));
        // Switching slot 3 off removes only Megingjord's effect. The trailing newline pins the end
        // of the list.
        Assert.Contains("Status effects: Wishbone, Demister\n", session.Do("toggle 3", "show"));
        Assert.Contains("Status effects: none", session.Do("rclick OdinsBelt", "show"));
        Assert.Contains("Status effects: none", session.Do("rclick OdinsBelt", "die", "show"));
        Assert.Contains("Status effects: none", session.Do("respawn", "rclick OdinsBelt", "show"));
        // Slot 3 is switched back on before logging out, so the OFF shown after the restart comes
        // from the Megingjord slot setting and not from the earlier toggle.
        session.Do("rclick OdinsBelt", "open", "toggle 3", "logout");
        using var switchedOff = session.Restart("[Server]\nMegingjord slot = false\n");
        var shown = switchedOff.Do("open", "show");
        Assert.Contains("slot 3: BeltStrength [OFF, not clickable]", shown);
        Assert.Contains("Status effects: Wishbone, Demister\n", shown);
    }

    [Fact]
    public void TheLanternLightFollowsItsSlotAndTheConfig()
    {
        var session = Session.Belted("", "Lantern");
        // Brightness 0.8 and range 7 are the config defaults.
        Assert.Contains("Light 'Belt lantern light': on, intensity 0.8, range 7", session.Do("store Lantern 4", "show"));
        Assert.Contains("Light 'Belt lantern light': off", session.Do("toggle 4", "show"));
        Assert.Contains("Light 'Belt lantern light': on", session.Do("toggle 4", "show"));
        session.Do("logout");
        using var brighter = session.Restart("[Server]\nLantern brightness = 1.5\nLantern range = 10\n");
        Assert.Contains("Light 'Belt lantern light': on, intensity 1.5, range 10", brighter.Show());
    }

    [Fact]
    public void TheModelCarriesTheSideParts()
    {
        var session = Session.Belted("", "Wishbone", "BeltStrength", "Lantern", "CryptKey");
        // With attached item models off by default, the model carries only the band and the
        // relief.
        Assert.Contains("Belt model on player 101010101: Shared Sailing Progression leather band, Original twin ravens and Odin rune relief", session.Show());
        session.Do("store Wishbone 1", "store BeltStrength 2", "store Lantern 3", "store CryptKey 11", "logout");
        var attached = session.Restart("[Appearance]\nShow attached item models = true\n");
        var shown = attached.Show();
        // Once the setting is on, each stored item adds its side part: the key, the Wishbone, the
        // Megingjord plate and the lantern anchor.
        foreach (var part in new[] { "Integrated keyring", "Side key 0", "Side native Wishbone", "Side Megingjord plate", "Lantern kinematic belt anchor" }) Assert.Contains(part, shown);
        // The attached lantern is a light of its own, with its one mesh shown.
        Assert.Contains("Light 'Swinging native Dvergr lantern': on, intensity 0.8, range 7, meshes shown 1/1", shown);
        attached.Do("logout");
        using var hidden = attached.Restart("[Client]\nVisible belt attachments = false\n[Appearance]\nShow attached item models = true\n");
        // Turning visible attachments off on the client hides the lantern's mesh but leaves its
        // light on.
        Assert.Contains("Light 'Swinging native Dvergr lantern': on, intensity 0.8, range 7, meshes shown 0/1", hidden.Show());
        Assert.Contains("Belt model on player 101010101: none", hidden.Do("rclick OdinsBelt", "show"));
    }

    [Fact]
    public void TheDroppedBeltShowsTheRavenModel()
    {
        using var session = new Session();
        var prefab = ObjectDB.instance.GetItemPrefab("OdinsBelt");
        var model = prefab.transform.Find("Raven belt dropped model");
        Assert.True(model && model.childCount > 0);
        // Every renderer under the prefab's attach child is disabled, and the raven model is shown
        // in its place.
        Assert.All(prefab.transform.Find("attach").GetComponentsInChildren<Renderer>(true), renderer => Assert.False(renderer.enabled));
        Assert.True(model.GetComponentsInChildren<MeshRenderer>().All(renderer => renderer.enabled));
        Assert.Empty(prefab.GetComponentsInChildren<UtilityBelt.BeltMeshCleanup>(true));
        // The dropped belt has a single box collider of exactly this size.
        Assert.Equal(new Vector3(.43f, .22f, .36f), prefab.GetComponents<Collider>().OfType<BoxCollider>().Single().size);
    }

    [Fact]
    public void TailwindVisualsDressAnItemPrefab()
    {
        using var session = new Session();
        var charm = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Wishbone"));
        SailingProgression.TailwindVisuals.Apply(charm, true);
        var shared = charm.GetComponent<ItemDrop>().m_itemData.m_shared;
        // Apply swaps in a 64-pixel-wide icon and sets the weight to 0.5.
        Assert.Equal((64, .5f), (shared.m_icons[0].texture.width, shared.m_weight));
        var attach = charm.transform.Find("attach");
        Assert.Contains("Bronze pendant", attach.GetComponentsInChildren<MeshFilter>().Select(m => m.name));
        var collider = charm.GetComponents<BoxCollider>().Single();
        // The collider grows past 0.19 on both x and y.
        Assert.True(collider.size.x > .19f && collider.size.y > .19f);
    }
}
