// Stand-in for the game's portal, tag prompt and game session (the game can't be had here): a portal
// keeps its tag and connection on its ZDO, shows its target-found effect and rune colour, and sends
// a player to its target; Game.ConnectPortals pairs portals that share a tag.
using System.Runtime.CompilerServices;
using UnityEngine;

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public bool m_allowAllItems;
    public Color m_colorUnconnected = Color.black;
    public Color m_colorTargetfound = Color.white;
    public GameObject m_target_found;
    public MeshRenderer m_model;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            // A placement ghost: no ZDO, nothing to show.
            enabled = false;
            return;
        }
        m_target_found = new GameObject("target_found");
        m_target_found.transform.SetParent(transform, false);
        m_target_found.SetActive(false);
        var model = new GameObject("model");
        model.transform.SetParent(transform, false);
        m_model = model.AddComponent<MeshRenderer>();
        m_model.material = new Material();
        ZDOMan.instance.AddPortal(m_nview.GetZDO());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        UpdatePortal();
        m_model.material.SetColor("_EmissionColor", TargetFound() ? m_colorTargetfound : m_colorUnconnected);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal()
    {
        m_target_found.SetActive(TargetFound());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound()
    {
        ZDOID target = m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return ZDOMan.instance.GetZDO(target) != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return $"Portal \"{GetText()}\"\n[E] Set tag";
    }

    public bool Interact(Humanoid human)
    {
        TextInput.instance.RequestText(this, "Tag", 10);
        return true;
    }

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag, "");

    public void SetText(string text)
    {
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_tag, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!TargetFound())
        {
            player.Message(MessageHud.MessageType.Center, "The portal has no destination");
            return;
        }
        if (!player.IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "You can't teleport carrying these items");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        player.TeleportTo(target.GetPosition(), Quaternion.identity, true);
    }
}

/// <summary>The plain text prompt.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private TextReceiver m_queuedSign;

    private void Awake()
    {
        instance = this;
    }

    public bool IsVisible() => m_queuedSign != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
    }

    /// <summary>The player's answer: handed to the sign, then the prompt closes.</summary>
    public void OnEnter(string text)
    {
        m_queuedSign?.SetText(text);
        m_queuedSign = null;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    /// <summary>Links each portal to another portal with the same tag; one with no partner is unlinked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectPortals()
    {
        var portals = ZDOMan.instance.GetPortalList();
        foreach (ZDO portal in portals)
        {
            string tag = portal.GetString(ZDOVars.s_tag);
            ZDO partner = tag.Length == 0 ? null : portals.Find(other => other != portal && other.GetString(ZDOVars.s_tag) == tag);
            portal.SetConnection(ZDOExtraData.ConnectionType.Portal, partner?.m_uid ?? ZDOID.None);
        }
    }
}
