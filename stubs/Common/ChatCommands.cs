// Stand-in for the Vintage Story API's chat commands (Vintagestory.API.Common), written for this mod: a command
// tree with sub-commands, aliases, argument parsers and privileges, run from a player or the console.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Commands are built as a tree by chained calls, with BeginSubCommand going down and
    /// EndSubCommand going back to the parent. Execute follows the leading words down the tree,
    /// then parses the rest in argument order. Only word and integer parsers exist here, far fewer
    /// than the game offers.
    /// </summary>
    public class Caller
    {
        public IPlayer Player;
    }

    public enum EnumCommandStatus { Success, Error }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage = "";
        public static TextCommandResult Success(string message = "") => new() { Status = EnumCommandStatus.Success, StatusMessage = message };
        public static TextCommandResult Error(string message) => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public List<object> Parsers = new();
        public object this[int index] => Parsers[index];
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public interface ICommandArgumentParser
    {
        string ArgName { get; }
        bool IsMandatoryArg { get; }
        /// <summary>The value of the word, the default when it is absent, or an error.</summary>
        bool TryParse(string word, out object value);
    }

    class ArgParser(string name, bool mandatory, Func<string, (bool, object)> parse) : ICommandArgumentParser
    {
        public string ArgName => name;
        public bool IsMandatoryArg => mandatory;
        public bool TryParse(string word, out object value)
        {
            bool ok;
            (ok, value) = parse(word);
            return ok;
        }
    }

    public class CommandArgumentParsers
    {
        public ICommandArgumentParser OptionalWord(string argName)
            => new ArgParser(argName, false, w => (true, w));
        public ICommandArgumentParser Word(string argName)
            => new ArgParser(argName, true, w => (true, w));
        public ICommandArgumentParser Int(string argName)
            => new ArgParser(argName, true, w => int.TryParse(w, out var i) ? (true, i) : (false, null));
        public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0)
            => new ArgParser(argName, false, w => w == null ? (true, defaultValue) : int.TryParse(w, out var i) ? (true, i) : (false, null));
    }

    public interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand WithAlias(params string[] aliases);
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(OnCommandDelegate handler);
        IChatCommand BeginSubCommand(string name);
        IChatCommand EndSubCommand();
    }

    public interface IChatCommandApi
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string commandName);
    }

    /// <summary>A node of the command tree.</summary>
    public class ChatCommand(string name, ChatCommand parent) : IChatCommand
    {
        public readonly string Name = name;
        public readonly List<string> Aliases = new();
        public readonly List<ChatCommand> Subs = new();
        public string Description = "", Privilege;
        ICommandArgumentParser[] args = Array.Empty<ICommandArgumentParser>();
        OnCommandDelegate handler;

        public IChatCommand WithDescription(string description) { Description = description; return this; }
        public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
        public IChatCommand WithAlias(params string[] aliases) { Aliases.AddRange(aliases); return this; }
        public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { args = parsers; return this; }
        public IChatCommand HandleWith(OnCommandDelegate handler) { this.handler = handler; return this; }
        public IChatCommand BeginSubCommand(string name) { var sub = new ChatCommand(name, this); Subs.Add(sub); return sub; }
        public IChatCommand EndSubCommand() => parent;

        /// <summary>Runs the words after the command's name; the privilege is checked by the caller of the root.</summary>
        public TextCommandResult Execute(Caller caller, string[] words)
        {
            if (words.Length > 0)
            {
                var sub = Subs.FirstOrDefault(s => s.Name == words[0] || s.Aliases.Contains(words[0]));
                if (sub != null) return sub.Execute(caller, words[1..]);
            }
            if (handler == null)
                return TextCommandResult.Error("Choose a subcommand: " + string.Join(", ", Subs.Select(s => s.Name)));
            var values = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                // The last argument takes every remaining word joined by spaces, unlike the game's
                // Word parser, which takes one word: with two Word arguments, "x y z" gives "x"
                // and "y z".
                string word = i < args.Length - 1 || words.Length <= args.Length ? words.ElementAtOrDefault(i) : string.Join(" ", words[i..]);
                if (word == null && args[i].IsMandatoryArg) return TextCommandResult.Error("Missing argument: " + args[i].ArgName);
                if (!args[i].TryParse(word, out values[i])) return TextCommandResult.Error("Invalid argument " + args[i].ArgName + ": " + word);
            }
            return handler(new TextCommandCallingArgs { Caller = caller, Parsers = values.ToList() });
        }
    }
}
