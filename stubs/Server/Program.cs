// Stand-in for the SCP: Secret Laboratory dedicated server with EXILED's loader, which is not rebuilt: it fills the
// plug-in's Config from the file named as its argument, enables it, and raises one game event for each line read.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Exiled.API.Features;
using Exiled.Events.EventArgs.Player;
using MEC;
using PlayerRoles;
using Handlers = Exiled.Events.Handlers;

var plugin = new EXPSystemMySQLNoUI.Plugin();
foreach (var setting in File.ReadAllLines(args[0]).Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2))
{
    // In place of EXILED's YAML config, each line split at its first colon names a Config property
    // that is set by reflection, and a name that matches no property is skipped.
    var property = plugin.Config.GetType().GetProperty(setting[0].Trim());
    property?.SetValue(plugin.Config, Convert.ChangeType(setting[1].Trim(), property.PropertyType));
}
plugin.OnEnabled();
Handlers.Server.OnWaitingForPlayers();

string input;
while ((input = Console.ReadLine()) != null)
{
    var words = input.Split(' ');
    try
    {
        if (words[0] == "wait")
        {
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
            continue;
        }
        lock (Timing.MainThread)
        {
            Raise(words);
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("cannot read \"" + input + "\": " + e.Message);
    }
}
plugin.OnDisabled();

Player Find(string id) => Player.List.FirstOrDefault(player => player.UserId == id) ?? throw new ArgumentException("no player " + id);

void SetRole(Player player, RoleTypeId role)
{
    player.Role.Type = role;
    Console.WriteLine(player.UserId + " is now " + role);
}

void Raise(string[] words)
{
    switch (words[0])
    {
        case "join":
            var joining = new Player(words[1], string.Join(" ", words.Skip(3)), Enum.Parse<RoleTypeId>(words[2])) { IsVerified = true };
            Player.List.Add(joining);
            Handlers.Player.OnVerified(new VerifiedEventArgs { Player = joining });
            break;
        case "role":
            SetRole(Find(words[1]), Enum.Parse<RoleTypeId>(words[2]));
            break;
        case "cuff":
            var target = Find(words[2]);
            Handlers.Player.OnHandcuffing(new HandcuffingEventArgs { Player = Find(words[1]), Target = target });
            target.IsCuffed = true;
            break;
        case "escape":
            var escapee = Find(words[1]);
            var classD = escapee.Role.Type == RoleTypeId.ClassD;
            // Unlike the game, where a cuffed Class-D joins the NTF and a cuffed Scientist the
            // Chaos Insurgency, the new role here ignores IsCuffed: a Class-D always becomes
            // ChaosConscript and a Scientist NtfSpecialist.
            var escaping = new EscapingEventArgs
            {
                Player = escapee,
                NewRole = classD ? RoleTypeId.ChaosConscript : RoleTypeId.NtfSpecialist,
                IsAllowed = classD || escapee.Role.Type == RoleTypeId.Scientist,
            };
            Handlers.Player.OnEscaping(escaping);
            if (escaping.IsAllowed)
            {
                escapee.IsCuffed = false;
                SetRole(escapee, escaping.NewRole);
            }
            break;
        case "kill":
            Handlers.Player.OnDying(new DyingEventArgs { Attacker = Find(words[1]), Player = Find(words[2]) });
            break;
        case "pocket":
            Handlers.Player.OnEnteringPocketDimension(new EnteringPocketDimensionEventArgs { Scp106 = Find(words[1]), Player = Find(words[2]) });
            break;
        case "pocketdie":
            Handlers.Player.OnFailingEscapePocketDimension(new FailingEscapePocketDimensionEventArgs { Player = Find(words[1]) });
            break;
        case "terminate":
            Handlers.Scp079.OnGainingExperience(new Exiled.Events.EventArgs.Scp079.GainingExperienceEventArgs
            {
                Player = Find(words[1]),
                GainType = PlayerRoles.PlayableScps.Scp079.Scp079HudTranslation.Terminated,
            });
            break;
        case "attack":
            Handlers.Scp049.OnAttacking(new Exiled.Events.EventArgs.Scp049.AttackingEventArgs { Player = Find(words[1]), Target = Find(words[2]) });
            break;
        case "leave":
            var leaving = Find(words[1]);
            Handlers.Player.OnLeft(new LeftEventArgs { Player = leaving });
            Player.List.Remove(leaving);
            break;
        case "round":
            Handlers.Server.OnWaitingForPlayers();
            break;
        default:
            throw new ArgumentException("unknown word " + words[0]);
    }
}
