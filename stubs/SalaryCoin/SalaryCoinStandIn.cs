// Stand-in for the salarycoin mod (a coin purse answering its event-bus events), a stand-in written for Contrats & Gages.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace SalaryCoin
{
    /// <summary>One accepted purse movement: positive for a credit, negative for a debit.</summary>
    public class PurseEntry
    {
        public string Uid = "", Kind = "", Key = "";
        public int Amount;
        public string[] Args = System.Array.Empty<string>();
    }

    /// <summary>
    /// Purses by player uid. On the server, when the host has the mod "salarycoin" enabled, answers
    /// salarycoin:ping, :balance, :debit and :credit in the tree they were pushed with.
    /// </summary>
    public class SalaryCoinModSystem : ModSystem
    {
        public const string SaveKey = "salarycoin-standin";
        readonly Dictionary<string, int> balances = new();
        readonly List<PurseEntry> ledger = new();
        ICoreServerAPI sapi;

        /// <summary>True once the listeners are registered.</summary>
        public bool Active { get; private set; }

        public override void Start(ICoreAPI api)
        {
            if (api is not ICoreServerAPI server || !api.ModLoader.IsModEnabled("salarycoin")) return;
            sapi = server;
            server.Event.RegisterEventBusListener(OnPing, 0.5, "salarycoin:ping");
            server.Event.RegisterEventBusListener(OnBalance, 0.5, "salarycoin:balance");
            server.Event.RegisterEventBusListener(OnDebit, 0.5, "salarycoin:debit");
            server.Event.RegisterEventBusListener(OnCredit, 0.5, "salarycoin:credit");
            server.Event.SaveGameLoaded += Load;
            server.Event.GameWorldSave += Save;
            Active = true;
        }

        // the purses are kept in the savegame, so that a restart keeps them
        void Load()
        {
            byte[] raw = sapi.WorldManager.SaveGame.GetData(SaveKey);
            if (raw == null || raw.Length == 0) return;
            var saved = JsonConvert.DeserializeObject<Dictionary<string, int>>(Encoding.UTF8.GetString(raw));
            lock (balances) foreach (var kv in saved ?? new()) balances[kv.Key] = kv.Value;
        }

        void Save()
        {
            string json;
            lock (balances) json = JsonConvert.SerializeObject(balances);
            sapi.WorldManager.SaveGame.StoreData(SaveKey, Encoding.UTF8.GetBytes(json));
        }

        public int GetBalance(string uid) { lock (balances) return uid != null && balances.TryGetValue(uid, out int b) ? b : 0; }
        public void SetBalance(string uid, int amount) { lock (balances) balances[uid] = amount; }

        /// <summary>The accepted movements, oldest first.</summary>
        public List<PurseEntry> Ledger() { lock (balances) return ledger.ToList(); }

        /// <summary>What the purse screen would show for the player: pushes salarycoin:summary the way the
        /// coin mod asks other mods for their lines, and returns the lines they added. Only when called.</summary>
        public string[] Summary(string uid)
        {
            var tree = new TreeAttribute();
            tree.SetString("uid", uid);
            tree["lines"] = new StringArrayAttribute(System.Array.Empty<string>());
            sapi?.Event.PushEvent("salarycoin:summary", tree);
            return (tree["lines"] as StringArrayAttribute)?.value ?? System.Array.Empty<string>();
        }

        void OnPing(string eventName, ref EnumHandling handling, IAttribute data)
        {
            if (data is ITreeAttribute tree) tree.SetBool("ok", true);
        }

        void OnBalance(string eventName, ref EnumHandling handling, IAttribute data)
        {
            if (data is ITreeAttribute tree) tree.SetInt("balance", GetBalance(tree.GetString("uid", "")));
        }

        void OnDebit(string eventName, ref EnumHandling handling, IAttribute data) => Move(data, -1);
        void OnCredit(string eventName, ref EnumHandling handling, IAttribute data) => Move(data, +1);

        void Move(IAttribute data, int sign)
        {
            if (data is not ITreeAttribute tree) return;
            string uid = tree.GetString("uid", "");
            int amount = tree.GetInt("amount", 0);
            bool ok = false;
            lock (balances)
            {
                balances.TryGetValue(uid, out int have);
                if (uid.Length > 0 && amount >= 0 && (sign > 0 || have >= amount))
                {
                    balances[uid] = have + sign * amount;
                    ledger.Add(new PurseEntry
                    {
                        Uid = uid, Amount = sign * amount,
                        Kind = tree.GetString("kind", ""), Key = tree.GetString("key", ""),
                        Args = (tree["args"] as StringArrayAttribute)?.value ?? System.Array.Empty<string>(),
                    });
                    ok = true;
                }
                tree.SetInt("balance", balances.TryGetValue(uid, out int now) ? now : 0);
            }
            tree.SetBool("ok", ok);
        }
    }
}
