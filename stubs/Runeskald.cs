// Stand-in for the Runeskald framework plug-in, which can't be had here: a small working replacement
// written from CheckMyStuff's calls. Content clones registered game prefabs and adds pieces to a
// tool's piece table; Shared grants ownership of a chest at once when this game or nobody owns it,
// and otherwise asks the owning peer, whose answer (AnswerPending) grants or refuses and calls back.
using System;
using System.Collections.Generic;
using System.Linq;
using Runeskald.Pure;
using TMPro;
using UnityEngine;

namespace Runeskald.Compat
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RuneskaldModAttribute : Attribute
    {
        public string ThunderstorePackage { get; set; }
    }
}

namespace Runeskald.Pure
{
    public enum OwnershipResult { Granted, Denied, Timeout, Destroyed }
}

namespace Runeskald.Content
{
    public static class ContentModule
    {
        public static bool IsVanillaReady { get; private set; }
        public static event Action VanillaReady;

        /// <summary>Called once the game's ObjectDB and ZNetScene hold their prefabs.</summary>
        public static void MarkVanillaReady()
        {
            IsVanillaReady = true;
            VanillaReady?.Invoke();
        }
    }

    public static class Prefabs
    {
        private static GameObject s_holder;

        /// <summary>Copies a registered prefab under an inactive holder, so the copy stays a prefab
        /// (no Awake) until an instance of it is placed; null when no prefab has that name.</summary>
        public static GameObject Clone(string baseName, string newName)
        {
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(baseName) : null;
            if (source == null) return null;
            if (s_holder == null) { s_holder = new GameObject("RuneskaldPrefabs"); s_holder.SetActive(false); }
            GameObject copy = UnityEngine.Object.Instantiate(source);
            copy.transform.SetParent(s_holder.transform, false);
            copy.name = newName;
            return copy;
        }
    }

    public sealed class RequirementDef
    {
        public RequirementDef(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }

    public sealed class PieceDef
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Table { get; set; }
        public Piece.PieceCategory Category { get; set; }
        public List<RequirementDef> Requirements { get; } = new List<RequirementDef>();
    }

    public static class Pieces
    {
        /// <summary>Fills the prefab's Piece from the definition and adds it to the build table of
        /// the tool item named by Table; false when the tool, its table, the Piece or a cost item is missing.</summary>
        public static bool Add(GameObject prefab, PieceDef definition)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            GameObject tool = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(definition.Table) : null;
            PieceTable table = tool != null ? tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (piece == null || table == null) return false;
            var costs = new List<Piece.Requirement>();
            foreach (RequirementDef requirement in definition.Requirements)
            {
                ItemDrop item = ObjectDB.instance.GetItemPrefab(requirement.Item)?.GetComponent<ItemDrop>();
                if (item == null) return false;
                costs.Add(new Piece.Requirement { m_resItem = item, m_amount = requirement.Amount, m_amountPerLevel = requirement.AmountPerLevel, m_recover = requirement.Recover });
            }
            piece.m_name = definition.Name;
            piece.m_description = definition.Description;
            piece.m_category = definition.Category;
            piece.m_resources = costs.ToArray();
            table.m_pieces.Add(prefab);
            ZNetScene.instance?.m_prefabs.Add(prefab);
            return true;
        }
    }
}

namespace Runeskald.Shared
{
    public sealed class OwnershipBatchResult
    {
        public List<ZNetView> Granted { get; } = new List<ZNetView>();
        public Dictionary<ZNetView, OwnershipResult> Refused { get; } = new Dictionary<ZNetView, OwnershipResult>();
    }

    public static class SharedObjects
    {
        private sealed class Ask
        {
            public ZNetView View;
            public Action Granted;
            public Action<OwnershipResult> Refused;
        }

        private static readonly List<Ask> Pending = new List<Ask>();

        public static bool IsMine(ZNetView view) =>
            view != null && view.IsValid() && view.GetZDO().GetOwner() == ZDOMan.GetSessionID();

        /// <summary>Takes an unowned object at once; an object of another peer is asked for, and the
        /// answer comes through AnswerPending.</summary>
        public static void RequestOwnership(ZNetView view, Action granted, Action<OwnershipResult> refused, float timeout)
        {
            if (view == null || !view.IsValid()) { refused?.Invoke(OwnershipResult.Destroyed); return; }
            if (IsMine(view)) { granted?.Invoke(); return; }
            if (view.GetZDO().GetOwner() == 0L)
            {
                view.GetZDO().SetOwner(ZDOMan.GetSessionID());
                granted?.Invoke();
                return;
            }
            Pending.Add(new Ask { View = view, Granted = granted, Refused = refused });
        }

        /// <summary>Asks for every object together and calls back once with all the answers.</summary>
        public static void RequestOwnershipAll(IList<ZNetView> views, Action<OwnershipBatchResult> answered, float timeout)
        {
            var result = new OwnershipBatchResult();
            int waiting = views.Count;
            void Done() { if (--waiting == 0) answered?.Invoke(result); }
            foreach (ZNetView view in views.ToList())
                RequestOwnership(view, () => { result.Granted.Add(view); Done(); }, reason => { result.Refused[view] = reason; Done(); }, timeout);
        }

        /// <summary>The owning peers answer every waiting request: a grant hands the object to this game.</summary>
        public static void AnswerPending(Func<ZNetView, OwnershipResult> answer)
        {
            foreach (Ask ask in Pending.ToList())
            {
                Pending.Remove(ask);
                OwnershipResult result = ask.View != null && ask.View.IsValid() ? answer(ask.View) : OwnershipResult.Destroyed;
                if (result == OwnershipResult.Granted) { ask.View.GetZDO().SetOwner(ZDOMan.GetSessionID()); ask.Granted?.Invoke(); }
                else ask.Refused?.Invoke(result);
            }
        }
    }
}

namespace Runeskald.UI
{
    public static class GameUI
    {
        /// <summary>A text input under parent, sized size, with a placeholder and a text child in font.</summary>
        public static TMP_InputField CreateInputField(RectTransform parent, string text, TMP_FontAsset font, Vector2 size)
        {
            var go = new GameObject("InputField", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(TMP_InputField));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = size;
            TMP_InputField field = go.GetComponent<TMP_InputField>();
            field.placeholder = Child(go, "Placeholder", font);
            field.textComponent = Child(go, "Text", font);
            field.SetTextWithoutNotify(text);
            return field;
        }

        private static TMP_Text Child(GameObject parent, string name, TMP_FontAsset font)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent.transform, false);
            TMP_Text label = go.GetComponent<TMP_Text>();
            label.font = font;
            return label;
        }
    }
}
