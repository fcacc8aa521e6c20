/*
 * Gives each living player who has the belt equipped a belt model built under the hips bone, and
 * keeps it in step with the belt's contents and settings. Update is the per-call driver: it finds
 * every Player, builds or rebuilds an Appearance when its signature string changes, drives the
 * wisp, wishbone and lantern state, hides native demister wisps, and drops entries for players it
 * no longer finds. FollowPose re-aims each root at its player and retries belt anchoring until it
 * succeeds. Materials are cached per colour and, with the wisp renderers hidden here, are released
 * only by Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UtilityBelt
{
  public static class Visuals
  {
    /// <summary>
    /// One Appearance per player; entries leave through Remove, which Update calls for unequipped,
    /// dead, destroyed or no longer found players.
    /// </summary>
    private static readonly Dictionary<Player, Appearance> Models = new Dictionary<Player, Appearance>();
    /// <summary>
    /// Plain-colour materials shared by every shape, ring and knot of that exact colour; the keys
    /// are compared by exact float equality.
    /// </summary>
    private static readonly Dictionary<Color, Material> Materials = new Dictionary<Color, Material>();
    private static readonly Dictionary<Color, Material> LeatherMaterials = new Dictionary<Color, Material>();
    /// <summary>
    /// Only renderers that this class switched off, so that unhiding and Clear never touch
    /// renderers hidden by other code.
    /// </summary>
    private static readonly HashSet<Renderer> HiddenWispMeshes = new HashSet<Renderer>();
    /// <summary>
    /// Base leather material, built on first use; it owns the generated grain texture that all
    /// tinted copies share.
    /// </summary>
    private static Material leather;

    /// <summary>
    /// Objects built for one player; the Light, WishboneLight, DormantWisp and Lamp fields stay
    /// null when their part was not built.
    /// </summary>
    private sealed class Appearance
    {
      public GameObject Root;
      public Light Light;
      public Light WishboneLight;
      public GameObject DormantWisp;
      public GameObject Lamp;
      /// <summary>
      /// Stays false until a baked native belt mesh with vertices gives an anchor, so FollowPose
      /// keeps retrying while it is false.
      /// </summary>
      public bool AnchorAligned;
      /// <summary>
      /// Compared against the string computed in Update. That string always contains ':', so it
      /// never matches this empty default.
      /// </summary>
      public string Signature = "";
      /// <summary>
      /// Empty rather than null so the dimming loop in Update can run when no lantern was built.
      /// </summary>
      public Renderer[] LanternMeshes = Array.Empty<Renderer>();
    }

    public static void FollowPose()
    {
      foreach (KeyValuePair<Player, Appearance> item in Models)
      {
        // Unity's bool conversion also skips players and roots that were destroyed but are still
        // keys in the dictionary.
        if (!item.Key || !item.Value.Root)
          continue;
        if (!item.Value.AnchorAligned)
          AlignToNativeBelt(item.Key, item.Value); // runs once after the native waist skeleton has posed
        // Only the rotation is overwritten. Position still follows the hips bone through the local
        // offset, but the belt turns with the player's body rather than with the swaying hips.
        item.Value.Root.transform.rotation = item.Key.transform.rotation;
      }
    }

    // Waist rendering moves several bind-pose bones together; align the visual root to that live skin.
    private static void AlignToNativeBelt(Player player, Appearance appearance)
    {
      // Locates the player's rendered native belt by matching shared meshes with the belt item
      // prefab's skinned meshes, then bakes its current skinned pose.
      GameObject nativeBelt = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("OdinsBelt") : null;
      if (!nativeBelt)
        return;
      Mesh[] beltMeshes = nativeBelt.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMesh).ToArray();
      SkinnedMeshRenderer beltRenderer = player.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => beltMeshes.Contains(r.sharedMesh));
      if (!beltRenderer || !beltRenderer.rootBone)
        return;
      Mesh bakedMesh = new Mesh();
      beltRenderer.BakeMesh(bakedMesh, true);
      // Bounds are recalculated from the baked vertices so the centre reflects the current pose.
      bakedMesh.RecalculateBounds();
      // An empty bake leaves AnchorAligned false and the root unmoved, so a later FollowPose tries
      // again.
      if (bakedMesh.vertexCount > 0)
      {
        Vector3 anchor = beltRenderer.transform.TransformPoint(bakedMesh.bounds.center);
        // Sets the world position; because Root is parented, this becomes its local offset from
        // the bone from then on.
        appearance.Root.transform.position = anchor;
        appearance.AnchorAligned = true;
      }
      // The temporary mesh is destroyed on every attempt, including empty ones.
      UnityEngine.Object.Destroy(bakedMesh);
    }

    public static void Update()
    {
      if (!ZNetScene.instance)
        return;
      // Includes remote players; each is judged from its own networked belt state.
      Player[] players = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
      foreach (Player player in players)
        if (BeltNetwork.For(player) is BeltInventory state && state.Equipped && !player.IsDead())
        {
          // Example: with attachment models on, items Wishbone and Lantern give
          // "Lantern,Wishbone:True:True". Sorting means reordering slots does not rebuild. With
          // models off, a fixed token replaces the item list, so inventory changes no longer
          // trigger a rebuild.
          string signature = (Plugin.AttachmentModels.Value
            ? string.Join(",", state.Inventory.GetAllItems().Select(i => BeltInventory.Prefab(i)).OrderBy(n => n))
            : "reference-raven") + ":" + Plugin.VisibleParts.Value + ":" + Plugin.AttachmentModels.Value;
          // A rebuild happens when there is no entry, when the root was destroyed elsewhere, or
          // when contents or settings changed.
          if (!Models.TryGetValue(player, out Appearance appearance) || !appearance.Root
              || appearance.Signature != signature)
          {
            // The old objects are destroyed first so that one player never carries two belt roots.
            Remove(player);
            appearance = Build(player, state);
            appearance.Signature = signature;
            Models[player] = appearance;
          }
          bool lanternOn = Lantern.IsOn(player);
          if (appearance.DormantWisp)
            appearance.DormantWisp.SetActive(state.FindUtility("Demister", true) == 0);
          if (appearance.WishboneLight)
            appearance.WishboneLight.enabled = Plugin.WishboneEnabled.Value && state.FindUtility("Wishbone", true) != 0;
          if (appearance.Light)
            Lantern.Configure(appearance.Light, lanternOn);
          foreach (Renderer renderer in appearance.LanternMeshes)
          {
            if (!renderer)
              continue;
            // Property blocks are set per sub-material index, so the shared materials stay
            // unchanged and can still serve as the lit reference colour.
            for (int i = 0; i < renderer.sharedMaterials.Length; i++)
            {
              Material material = renderer.sharedMaterials[i];
              MaterialPropertyBlock properties = new MaterialPropertyBlock();
              // The existing block is read back so that other per-renderer properties survive.
              renderer.GetPropertyBlock(properties, i);
              if (material.HasProperty("_Color"))
              {
                Color color = material.color;
                // When the lantern is off, RGB is scaled to 40% and alpha is kept. For example,
                // (1, .5, .2, 1) becomes (.4, .2, .08, 1).
                properties.SetColor("_Color", lanternOn ? color : new Color(color.r * .4f, color.g * .4f, color.b * .4f, color.a));
              }
              if (material.HasProperty("_EmissionColor"))
                properties.SetColor("_EmissionColor", lanternOn ? material.GetColor("_EmissionColor") : Color.black);
              renderer.SetPropertyBlock(properties, i);
            }
          }
        }
        else
          Remove(player);
      // Runs on the same players array so ownership is judged against the players handled above.
      UpdateNativeWispVisibility(players);
      // The keys are snapshotted with ToArray because Remove changes the dictionary. This drops
      // players that were destroyed or are no longer found in the scene.
      foreach (Player player in Models.Keys.Where(p => !p || !players.Contains(p)).ToArray())
        Remove(player);
    }

    /// <summary>
    /// Returns null when no model is tracked; a destroyed root is returned as is.
    /// </summary>
    public static GameObject ModelFor(Player player) => Models.TryGetValue(player, out Appearance appearance) ? appearance.Root : null;

    public static GameObject LanternFor(Player player) => Models.TryGetValue(player, out Appearance appearance) ? appearance.Lamp : null;

    private static void Remove(Player player)
    {
      if (Models.TryGetValue(player, out Appearance appearance))
      {
        if (appearance.Lamp)
        {
          // Deactivating hides the lamp and its light at once, because Destroy only takes effect
          // later in the frame.
          appearance.Lamp.SetActive(false);
          UnityEngine.Object.Destroy(appearance.Lamp);
        }
        if (appearance.Root)
          UnityEngine.Object.Destroy(appearance.Root);
        // The entry is removed even when its objects were already destroyed.
        Models.Remove(player);
      }
    }

    public static void Clear()
    {
      // Snapshot, because Remove changes Models while it is being iterated.
      foreach (Player player in Models.Keys.ToArray())
        Remove(player);
      foreach (Material material in Materials.Values)
        UnityEngine.Object.Destroy(material);
      Materials.Clear();
      foreach (Material material in LeatherMaterials.Values)
        UnityEngine.Object.Destroy(material);
      LeatherMaterials.Clear();
      if (leather)
      {
        // The grain texture is created by Leather and shared by every tinted copy, so it is
        // destroyed once here through the base material.
        if (leather.mainTexture)
          UnityEngine.Object.Destroy(leather.mainTexture);
        UnityEngine.Object.Destroy(leather);
        leather = null;
      }
      // Restores rendering for native wisps that are still alive before the set is forgotten.
      foreach (Renderer renderer in HiddenWispMeshes)
        if (renderer)
          renderer.forceRenderingOff = false;
      HiddenWispMeshes.Clear();
    }

    private static void UpdateNativeWispVisibility(Player[] players)
    {
      if (!ObjectDB.instance)
        return;
      GameObject demisterItem = ObjectDB.instance.GetItemPrefab("Demister");
      // The wisp prefab is identified through the Demister item's equip status effect; without it,
      // nothing is hidden or unhidden.
      SE_Demister demister = demisterItem ? demisterItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect as SE_Demister : null;
      if (!demister || !demister.m_ballPrefab)
        return;
      foreach (Demister wisp in UnityEngine.Object.FindObjectsByType<Demister>(FindObjectsSortMode.None))
      {
        ZNetView view = wisp.GetComponentInParent<ZNetView>();
        // Only networked objects whose prefab name equals the ball prefab's count as demister
        // wisps.
        if (!view || !view.IsValid() || Utils.GetPrefabName(view.gameObject) != demister.m_ballPrefab.name)
          continue;
        // A wisp counts as belt-owned when some player with the same ZDO owner has the belt
        // equipped and FindUtility reports Demister as non-zero.
        bool own = players.Any(p => p && p.GetComponent<ZNetView>().IsValid()
          && p.GetComponent<ZNetView>().GetZDO().GetOwner() == view.GetZDO().GetOwner()
          && (BeltNetwork.For(p)?.Equipped ?? false) && BeltNetwork.For(p).FindUtility("Demister", true) != 0);
        foreach (Renderer renderer in view.GetComponentsInChildren<Renderer>(true))
          if (own ? HiddenWispMeshes.Add(renderer) : HiddenWispMeshes.Remove(renderer))
            renderer.forceRenderingOff = own;
      }
      // Purges renderers destroyed along with their wisps.
      HiddenWispMeshes.RemoveWhere(r => !r);
    }

    private static Material Material(Color color)
    {
      if (Materials.TryGetValue(color, out Material material))
        return material;
      // Copies the wood_floor material when that prefab is present, otherwise uses the Standard
      // shader. The white texture then removes the wood pattern so only the colour shows.
      MeshRenderer source = ZNetScene.instance.GetPrefab("wood_floor")?.GetComponentInChildren<MeshRenderer>();
      material = source ? new Material(source.sharedMaterial) : new Material(Shader.Find("Standard"));
      material.color = color;
      if (material.HasProperty("_Glossiness"))
        material.SetFloat("_Glossiness", .15f);
      material.mainTexture = Texture2D.whiteTexture;
      Materials[color] = material;
      return material;
    }

    private static GameObject Shape(Transform parent, string name, PrimitiveType primitive, Vector3 position, Vector3 scale, Color color)
    {
      GameObject shape = GameObject.CreatePrimitive(primitive);
      shape.name = name;
      shape.transform.SetParent(parent, false);
      shape.transform.localPosition = position;
      shape.transform.localScale = scale;
      Collider collider = shape.GetComponent<Collider>();
      // Disabled first because Destroy is deferred, so the collider cannot take part in physics
      // during the rest of this frame.
      collider.enabled = false;
      UnityEngine.Object.Destroy(collider);
      shape.GetComponent<Renderer>().sharedMaterial = Material(color);
      shape.layer = LayerMask.NameToLayer("character");
      return shape;
    }

    private static void Ring(Transform parent, string name, float rx, float rz, float height, float thickness, Color color)
    {
      List<Vector3> vertices = new List<Vector3>();
      List<int> triangles = new List<int>();
      List<Vector2> uvs = new List<Vector2>();
      // Builds 49 rings of 4 vertices: side 0 outer bottom, 1 outer top, 2 inner bottom, 3 inner
      // top. Step 48 repeats angle 0 so the UV seam closes, and u = step/8 repeats the texture 6
      // times around.
      for (int step = 0; step <= 48; step++)
      {
        float angle = step * Mathf.PI * 2f / 48f;
        for (int side = 0; side < 4; side++)
        {
          float inset = side >= 2 ? thickness : 0f;
          vertices.Add(new Vector3(Mathf.Cos(angle) * (rx - inset), side % 2 == 0 ? -height / 2f : height / 2f, Mathf.Sin(angle) * (rz - inset)));
          uvs.Add(new Vector2(step / 8f, side % 2));
        }
      }
      for (int segment = 0; segment < 48; segment++)
        for (int tube = 0; tube < 4; tube++)
        {
          // The order walks the square cross-section outer bottom, outer top, inner top, inner
          // bottom. Each edge joined with the next step (+4) gives one quad, which makes 48 × 4 ×
          // 2 = 384 triangles.
          int[] order = { 0, 1, 3, 2 };
          int a = segment * 4 + order[tube], b = segment * 4 + order[(tube + 1) % 4];
          triangles.AddRange(new[] { a, b, a + 4, b, b + 4, a + 4 });
        }
      Mesh mesh = new Mesh { name = name };
      mesh.SetVertices(vertices);
      mesh.SetTriangles(triangles, 0);
      mesh.SetUVs(0, uvs);
      mesh.RecalculateNormals();
      mesh.RecalculateBounds();
      GameObject ring = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
      ring.transform.SetParent(parent, false);
      ring.GetComponent<MeshFilter>().sharedMesh = mesh;
      // Only a ring named exactly "Leather belt" gets the textured leather; every other name gets
      // plain colour.
      ring.GetComponent<MeshRenderer>().sharedMaterial = name == "Leather belt" ? Leather(color) : Material(color);
      ring.AddComponent<BeltMeshCleanup>().Mesh = mesh;
    }

    private static Material Leather(Color color)
    {
      if (LeatherMaterials.TryGetValue(color, out Material material))
        return material;
      if (!leather)
      {
        // The source falls back from the leather chest's skinned renderer to its mesh renderer,
        // then to wood_floor's renderer.
        GameObject chest = ObjectDB.instance.GetItemPrefab("ArmorLeatherChest");
        Renderer source = chest ? chest.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
        if (!source && chest)
          source = chest.GetComponentInChildren<MeshRenderer>(true);
        if (!source)
          source = ZNetScene.instance.GetPrefab("wood_floor").GetComponentInChildren<MeshRenderer>(true);
        leather = new Material(source.sharedMaterial);
        if (leather.HasProperty("_Glossiness"))
          leather.SetFloat("_Glossiness", .10f);
        if (leather.HasProperty("_Metallic"))
          leather.SetFloat("_Metallic", 0f);
        // A 128×64 mipmapped grain texture. Brown is scaled by a variation factor of about .62 to
        // .99 from two noise octaves. Rows 5 and 58 carry a dashed seam, 6 pixels on and 6 off.
        Texture2D grain = new Texture2D(128, 64, TextureFormat.RGB24, true);
        for (int y = 0; y < 64; y++)
          for (int x = 0; x < 128; x++)
          {
            float variation = .62f + .24f * Mathf.PerlinNoise(x * .13f, y * .13f) + .13f * Mathf.PerlinNoise(x * .7f, y * .7f);
            bool seam = (y == 5 || y == 58) && x % 12 < 6;
            grain.SetPixel(x, y, seam ? new Color(.69f, .49f, .28f) : new Color(.36f, .2f, .105f) * variation);
          }
        grain.wrapMode = TextureWrapMode.Repeat;
        grain.Apply();
        leather.mainTexture = grain;
        // The source's normal map is dropped because it would not match the generated grain.
        if (leather.HasProperty("_BumpMap")) leather.SetTexture("_BumpMap", null);
        leather.DisableKeyword("_NORMALMAP");
      }
      material = new Material(leather);
      // The tint divides by the base brown so the requested colour comes out on average. For
      // example, (.37, .2, .105) gives a white tint and shows the texture as it is.
      material.color = new Color(color.r / .37f, color.g / .2f, color.b / .105f, 1f);
      LeatherMaterials[color] = material;
      return material;
    }

    private static Appearance Build(Player player, BeltInventory state)
    {
      // The first Hips or pelvis transform, matched without regard to case, is the attachment
      // bone; without one, the root hangs from the player object.
      Transform bone = player.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name.Equals("Hips", StringComparison.OrdinalIgnoreCase) || t.name.Equals("pelvis", StringComparison.OrdinalIgnoreCase));
      GameObject root = new GameObject("UtilityBeltVisual");
      root.transform.SetParent(bone ? bone : player.transform, false);
      if (bone)
      {
        Vector3 bs = bone.lossyScale, ps = player.transform.lossyScale;
        // Cancels the bone's world scale so the root keeps the player's scale. For example, bone
        // 0.01 and player 1 give a local scale of 100. The 0.0001 floor avoids dividing by zero.
        root.transform.localScale = new Vector3(ps.x / Mathf.Max(.0001f, Mathf.Abs(bs.x)), ps.y / Mathf.Max(.0001f, Mathf.Abs(bs.y)), ps.z / Mathf.Max(.0001f, Mathf.Abs(bs.z)));
        SkinnedMeshRenderer meshRenderer = player.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.sharedMesh && Array.IndexOf(r.bones, bone) >= 0);
        Quaternion boneRotation = Quaternion.identity;
        if (meshRenderer)
        {
          int index = Array.IndexOf(meshRenderer.bones, bone);
          // The inverse bind pose places the bone in mesh space at bind time. Combined with the
          // mesh and player transforms, it gives the bone's rest rotation relative to the player,
          // which the next step undoes.
          Matrix4x4 boneTransform = meshRenderer.sharedMesh.bindposes[index].inverse;
          Matrix4x4 relative = player.transform.worldToLocalMatrix * meshRenderer.transform.localToWorldMatrix * boneTransform;
          boneRotation = relative.rotation;
        }
        root.transform.localRotation = Quaternion.Inverse(boneRotation);
        // Lifts the root 0.18 along the corrected up axis, scaled to the compensated local scale.
        root.transform.localPosition = Vector3.Scale(root.transform.localRotation * Vector3.up * .18f, root.transform.localScale);
      }
      else
        root.transform.localPosition = Vector3.up; 
      // The world rotation is then set to the player's, which FollowPose repeats on each call.
      root.transform.rotation = player.transform.rotation;
      RavenBeltModel.Build(root.transform);
      Color bronze = new Color(.62f, .46f, .24f);
      Appearance appearance = new Appearance { Root = root };
      // Anchoring is tried at once; if the native belt is not rendered yet, FollowPose retries
      // later.
      AlignToNativeBelt(player, appearance);
      if (Plugin.VisibleParts.Value && Plugin.AttachmentModels.Value)
      {
        // Only the key slots from KeyStart through KeyStart + KeyCount − 1 that hold an item are
        // drawn.
        ItemDrop.ItemData[] keys = Enumerable.Range(BeltInventory.KeyStart, BeltInventory.KeyCount)
          .Select(state.Get).Where(i => i != null).ToArray();
        if (keys.Length > 0)
        {
          GameObject keyring = new GameObject("Integrated keyring");
          keyring.transform.SetParent(root.transform, false);
          keyring.transform.localPosition = new Vector3(-.217f, -.06f, -.025f);
          keyring.transform.localRotation = Quaternion.Euler(90f, -70f, 0f);
          Ring(keyring.transform, "Key ring", .026f, .026f, .005f, .004f, bronze);

          for (int k = 0; k < keys.Length; k++)
          {
            GameObject copiedKey = new GameObject("Side key " + k);
            copiedKey.transform.SetParent(root.transform, false);
            // Keys are fanned out: k%5 spreads them along z, k%2 staggers the height, and every
            // five keys step outward in x. For example, k = 6 gives (−.233, −.100, −.030).
            copiedKey.transform.localPosition = new Vector3(-.228f - (k / 5) * .005f,
              -.100f - (k % 2) * .009f, -.045f + (k % 5) * .015f);
            copiedKey.transform.localRotation = Quaternion.Euler(0f, -70f, (k % 3) * 5f);
            NativeBeltParts.Copy(BeltInventory.Prefab(keys[k]), copiedKey.transform, .064f);
          }
        }
        if (state.Utility("Wishbone") != null)
        {
          GameObject wishbone = new GameObject("Side native Wishbone");
          wishbone.transform.SetParent(root.transform, false);
          wishbone.transform.localPosition = new Vector3(.218f, -.082f, -.090f);
          wishbone.transform.localRotation = Quaternion.Euler(0f, 70f, -8f);
          NativeBeltParts.Copy("Wishbone", wishbone.transform, .105f);
          // A faint, short-range green glow that Update toggles.
          appearance.WishboneLight = wishbone.AddComponent<Light>();
          appearance.WishboneLight.color = new Color(.1f, .65f, .4f);
          appearance.WishboneLight.intensity = .12f;
          appearance.WishboneLight.range = .18f;
          appearance.WishboneLight.shadows = LightShadows.None;
        }
        if (state.Utility("BeltStrength") != null)
        {
          GameObject strength = new GameObject("Side Megingjord plate");
          strength.transform.SetParent(root.transform, false);
          strength.transform.localPosition = new Vector3(-.207f, .015f, -.075f);
          strength.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
          NativeBeltParts.MegingjordFront(player, strength.transform);
        }
        if (state.Utility("Demister") != null)
        {
          GameObject dormant = Shape(root.transform, "Dormant side wisp", PrimitiveType.Sphere,
            new Vector3(-.290f, .100f, -.080f), Vector3.one * .026f, new Color(.4f, .75f, .95f));
          appearance.DormantWisp = dormant;
          dormant.SetActive(state.FindUtility("Demister", true) == 0);
        }
        // Alternate surviving extra utilities so the side isn't packed. Their current inventory order chooses them.
        int extraSlot = 0;
        // Utility slots 1 to UtilityCount, one model per distinct prefab. Prefabs listed in
        // Items.UtilityPrefabs are skipped here.
        foreach (ItemDrop.ItemData item in Enumerable.Range(1, BeltInventory.UtilityCount).Select(state.Get)
          .Where(i => i != null).GroupBy(i => BeltInventory.Prefab(i)).Select(g => g.First()))
        {
          string prefab = BeltInventory.Prefab(item);
          if (Items.UtilityPrefabs.Contains(prefab))
            continue;
          GameObject utility = new GameObject("Extra side utility " + prefab);
          utility.transform.SetParent(root.transform, false);
          // Even slots go to +x and odd slots to −x, with each pair .05 lower. For example,
          // extraSlot 3 is placed at (−.22, −.14, −.13) facing −90°.
          utility.transform.localPosition = new Vector3((extraSlot % 2 == 0 ? 1 : -1) * .22f, -.04f - (extraSlot / 2) * .05f, -.13f);
          utility.transform.localRotation = Quaternion.Euler(0f, extraSlot % 2 == 0 ? 90f : -90f, 0f);
          NativeBeltParts.Copy(prefab, utility.transform, .06f);
          extraSlot++;
        }
      }
      // With attachment models off, a light-only lamp is always created; with them on, a lamp
      // appears only when a Lantern utility is present.
      if (!Plugin.AttachmentModels.Value || state.Utility("Lantern") != null)
      {
        if (Plugin.AttachmentModels.Value)
          appearance.Lamp = NativeBeltParts.MakeLantern(root.transform);
        else
        {
          appearance.Lamp = new GameObject("Belt lantern light");
          appearance.Lamp.transform.SetParent(root.transform, false);
          appearance.Lamp.transform.localPosition = new Vector3(.23f, -.04f, 0);
        }
        if (!Plugin.VisibleParts.Value)
          foreach (Renderer renderer in appearance.Lamp.GetComponentsInChildren<Renderer>())
            renderer.enabled = false;
        appearance.Light = appearance.Lamp.AddComponent<Light>();
        Lantern.Configure(appearance.Light, Lantern.IsOn(player));
        // Collected after the light is added; Update dims these renderers while the lantern is
        // off.
        appearance.LanternMeshes = appearance.Lamp.GetComponentsInChildren<Renderer>();
      }
      return appearance;
    }

    private static bool NativeLantern(Transform parent)
    {
      GameObject lantern = ObjectDB.instance.GetItemPrefab("Lantern");
      if (!lantern)
        return false;
      // Falls back to the prefab root when there is no "attach" child.
      Transform lanternAttach = lantern.transform.Find("attach") ?? lantern.transform;
      GameObject lamp = new GameObject("Native Dvergr Lantern model");
      lamp.transform.SetParent(parent, false);

      int meshes = 0;
      // All native lantern meshes share its anchor, so preserve their relative assembly and scale once.
      foreach (MeshFilter source in lanternAttach.GetComponentsInChildren<MeshFilter>(true))
      {
        MeshRenderer sourceRenderer = source.GetComponent<MeshRenderer>();
        if (!sourceRenderer || !source.sharedMesh)
          continue;
        GameObject part = new GameObject(source.name, typeof(MeshFilter), typeof(MeshRenderer));
        part.transform.SetParent(lamp.transform, false);
        // Each copy keeps its position, rotation and scale relative to the attach transform, so
        // the parts stay assembled.
        part.transform.localPosition = lanternAttach.InverseTransformPoint(source.transform.position);
        part.transform.localRotation = Quaternion.Inverse(lanternAttach.rotation) * source.transform.rotation;
        Vector3 partScale = source.transform.lossyScale, lanternScale = lanternAttach.lossyScale;
        part.transform.localScale = new Vector3(partScale.x / lanternScale.x, partScale.y / lanternScale.y, partScale.z / lanternScale.z);
        part.GetComponent<MeshFilter>().sharedMesh = source.sharedMesh;
        part.GetComponent<MeshRenderer>().sharedMaterials = sourceRenderer.sharedMaterials;
        meshes++;
      }

      // With no usable meshes, the empty holder is destroyed and false tells the caller nothing
      // was built.
      if (meshes == 0)
      {
        UnityEngine.Object.Destroy(lamp);
        return false;
      }
      // Measure mesh bounds, not bone pivots.
      Bounds local = new Bounds();
      // The first corner seeds the bounds so the box does not also include the origin of a default
      // Bounds.
      bool first = true;
      foreach (MeshFilter part in lamp.GetComponentsInChildren<MeshFilter>())
        for (int corner = 0; corner < 8; corner++)
        {
          // The eight corners come from the bits of the corner index (bit 0 → x, bit 1 → y, bit 2
          // → z) and are mapped into the lamp's space.
          Vector3 point = part.sharedMesh.bounds.center + Vector3.Scale(part.sharedMesh.bounds.extents,
            new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
          point = lamp.transform.InverseTransformPoint(part.transform.TransformPoint(point));
          if (first) { local = new Bounds(point, Vector3.zero); first = false; }
          else local.Encapsulate(point);
        }
      // Fit the native lantern and use its longest axis as the dangling direction.
      float scale = .18f / Mathf.Max(local.size.x, local.size.y, local.size.z);
      Vector3 center = local.center;
      // Scaling makes the longest side 0.18; for example, 0.6 gives a scale of 0.3. That axis is
      // rotated to point up. Ties favour up, then forward.
      Vector3 hang = local.size.x > local.size.y && local.size.x > local.size.z ? Vector3.right
        : local.size.z > local.size.y ? Vector3.forward : Vector3.up;
      lamp.transform.localRotation = Quaternion.FromToRotation(hang, Vector3.up);
      lamp.transform.localScale = Vector3.one * scale;
      // Offsets by the rotated, scaled centre so the fitted box is centred on the parent's origin.
      lamp.transform.localPosition = -(lamp.transform.localRotation * center) * scale;
      return true;
    }

    // A square tube avoids the broken inside/outside strip that a non-manifold flat ring creates.
    private static void Knot(Transform parent, float radius, Color bronze)
    {
      // A closed Lissajous figure (sin 3t, sin 2t) of .63 × radius at depth .241. The small sin 5t
      // depth ripple lifts crossings over and under each other.
      static Vector3 Point(float x, float radius)
      {
        return new Vector3(
          radius * .63f * Mathf.Sin(3f * x),
          radius * .63f * Mathf.Sin(2f * x),
          .241f + .0015f * Mathf.Sin(5f * x));
      }

      // Each of the 96 segments is a box with 8 corners indexed by bits. boxFaces lists its 12
      // triangles, so the mesh has 768 vertices and 1152 triangles.
      List<Vector3> vertices = new List<Vector3>();
      List<int> triangles = new List<int>();
      // Closed sampling and matched corner indices keep both segment ends flat and connected.
      int[] boxFaces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
      for (int segment = 0; segment < 96; segment++)
      {
        // Because t runs from 0 to 2π, the last segment ends where the first begins.
        Vector3 a = Point(segment * Mathf.PI * 2f / 96f, radius), b = Point((segment + 1) * Mathf.PI * 2f / 96f, radius);
        // Each box is centred between the two samples and aligned to the segment. It is lengthened
        // by .001 so neighbouring boxes overlap, with a .0045 × .004 cross-section.
        Matrix4x4 matrix = Matrix4x4.TRS((a + b) * .5f, Quaternion.FromToRotation(Vector3.right, b - a), new Vector3(Vector3.Distance(a, b) + .001f, .0045f, .004f));
        int offset = vertices.Count;
        for (int corner = 0; corner < 8; corner++)
          vertices.Add(matrix.MultiplyPoint3x4(new Vector3((corner & 1) == 0 ? -.5f : .5f, (corner & 2) == 0 ? -.5f : .5f, (corner & 4) == 0 ? -.5f : .5f)));
        foreach (int vertex in boxFaces)
          triangles.Add(offset + vertex);
      }
      Mesh mesh = new Mesh { name = "Interwoven bronze knot" };
      mesh.SetVertices(vertices);
      mesh.SetTriangles(triangles, 0);
      mesh.RecalculateNormals();
      GameObject knot = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
      knot.transform.SetParent(parent, false);
      knot.GetComponent<MeshFilter>().sharedMesh = mesh;
      knot.GetComponent<MeshRenderer>().sharedMaterial = Material(bronze);
      knot.AddComponent<BeltMeshCleanup>().Mesh = mesh;
    }
  }
}
