// The example does the game's part: it starts the stand-in server with the NoticeBoard, map and salarycoin
// stand-ins and Contrats & Gages, lets players join, and reads their actions from standard input, one a line.
using System;
using System.IO;
using ContratsGages;
using DiscordStandIn;
using Newtonsoft.Json;
using NoticeBoard;
using SalaryCoin;
using Vintagestory.API.Host;
using Vintagestory.GameContent;

var dataDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "contratsgages-example-" + Environment.ProcessId);
var host = new Host(new[] { typeof(NoticeBoardModSystem), typeof(WorldMapManager), typeof(SalaryCoinModSystem), typeof(CgMod) },
    new[] { Path.Combine(AppContext.BaseDirectory, "assets") }, dataDir);
Host.RealShift = seconds => Term.Shift += seconds;
// The Discord stand-in: the config's webhooks point at it; CG_DISCORD=on turns the feed on.
var discord = new WebhookListener();
discord.Start();
discord.Received += post => Console.WriteLine("[discord " + post.WebhookId + (post.ThreadId.Length > 0 ? " thread " + post.ThreadId : "")
    + "] " + (post.ThreadName.Length > 0 ? "(" + post.ThreadName + ") " : "") + post.Content);
var configFile = Path.Combine(dataDir, "ModConfig", CgMod.ConfigFile);
var config = File.Exists(configFile) ? JsonConvert.DeserializeObject<CgConfig>(File.ReadAllText(configFile)) : new CgConfig();
config.Discord.ContractsWebhook = discord.Url("contracts");
config.Discord.StaffWebhook = discord.Url("staff");
config.Discord.TreasuryWebhook = discord.Url("treasury");
config.Discord.Enabled = Environment.GetEnvironmentVariable("CG_DISCORD") == "on";
Directory.CreateDirectory(Path.GetDirectoryName(configFile));
File.WriteAllText(configFile, JsonConvert.SerializeObject(config, Formatting.Indented));
foreach (var mod in (Environment.GetEnvironmentVariable("CG_MODS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
    host.Enable(mod.Trim());
host.Start();
var commands = new HostCommands(host);
Console.WriteLine("Contrats & Gages on the stand-in host; data in " + dataDir + ". Commands: " + HostCommands.Help);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    Console.WriteLine("> " + line);
    try { commands.Run(line); }
    catch (Exception e) { Console.WriteLine("! " + e.Message); }
}
host.Save();
discord.Stop();
