/*
 * Registers 48 RoR2 achievements, each as a pair of classes: a client-side achievement carrying
 * the RegisterAchievement attribute, and a server-side tracker named by typeof in that attribute's
 * last argument. Every class body is empty, so all unlock logic and progress tracking come from
 * the PantheonAchievement and PantheonServerAchievement base classes. Each pair uses one string as
 * both the achievement identifier and the reward unlockable identifier. No prerequisite
 * achievement is set, and the coin reward is zero. The numeric suffixes run from 01 to 71 and skip
 * every multiple of three, which gives the 48 entries.
 */
using RoR2;

namespace Zenlelin.Pantheon {
    /// <summary>
    /// The arguments follow RoR2's RegisterAchievement order: achievement identifier, reward
    /// unlockable identifier, prerequisite achievement identifier, coin reward, and server tracker
    /// type. Passing the same string twice means the reward unlockable must be registered under
    /// this exact identifier as well. The null prerequisite makes the achievement available from
    /// the start, and 0u grants no coins.
    /// </summary>
    [RegisterAchievement("Zenlelin.Pantheon.Skill01", "Zenlelin.Pantheon.Skill01", null, 0u, typeof(Skill01ServerAchievement))]
    public sealed class Skill01Achievement : PantheonAchievement {
    }

    /// <summary>
    /// The attribute above refers to this class by typeof, so renaming or removing it means editing
    /// that attribute too. It adds nothing to its base class, so its server-side behaviour is
    /// entirely inherited.
    /// </summary>
    public sealed class Skill01ServerAchievement : PantheonServerAchievement {
    }

    /// <summary>
    /// The suffix in the identifier string matches the suffix in both class names. Keeping the two
    /// in step matters when entries are copied, because a pasted attribute that still names another
    /// pair's server type compiles without error.
    /// </summary>
    [RegisterAchievement("Zenlelin.Pantheon.Skill02", "Zenlelin.Pantheon.Skill02", null, 0u, typeof(Skill02ServerAchievement))]
    public sealed class Skill02Achievement : PantheonAchievement {
    }

    public sealed class Skill02ServerAchievement : PantheonServerAchievement {
    }

    /// <summary>
    /// The jump from Skill02 to Skill04 is one example of the numbering rule: suffixes that are
    /// multiples of three never get an entry anywhere in this list.
    /// </summary>
    [RegisterAchievement("Zenlelin.Pantheon.Skill04", "Zenlelin.Pantheon.Skill04", null, 0u, typeof(Skill04ServerAchievement))]
    public sealed class Skill04Achievement : PantheonAchievement {
    }

    /// <summary>
    /// Like every server class here, this one is sealed and empty, and it is reached only through
    /// the typeof argument of the attribute just above it.
    /// </summary>
    public sealed class Skill04ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill05", "Zenlelin.Pantheon.Skill05", null, 0u, typeof(Skill05ServerAchievement))]
    public sealed class Skill05Achievement : PantheonAchievement {
    }

    public sealed class Skill05ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill07", "Zenlelin.Pantheon.Skill07", null, 0u, typeof(Skill07ServerAchievement))]
    public sealed class Skill07Achievement : PantheonAchievement {
    }

    public sealed class Skill07ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill08", "Zenlelin.Pantheon.Skill08", null, 0u, typeof(Skill08ServerAchievement))]
    public sealed class Skill08Achievement : PantheonAchievement {
    }

    public sealed class Skill08ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill10", "Zenlelin.Pantheon.Skill10", null, 0u, typeof(Skill10ServerAchievement))]
    public sealed class Skill10Achievement : PantheonAchievement {
    }

    public sealed class Skill10ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill11", "Zenlelin.Pantheon.Skill11", null, 0u, typeof(Skill11ServerAchievement))]
    public sealed class Skill11Achievement : PantheonAchievement {
    }

    public sealed class Skill11ServerAchievement : PantheonServerAchievement {
    }

    /// <summary>
    /// Each identifier is a literal string, so nothing at compile time checks it against the reward
    /// unlockables. A typo in either copy of the string compiles cleanly.
    /// </summary>
    [RegisterAchievement("Zenlelin.Pantheon.Skill13", "Zenlelin.Pantheon.Skill13", null, 0u, typeof(Skill13ServerAchievement))]
    public sealed class Skill13Achievement : PantheonAchievement {
    }

    public sealed class Skill13ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill14", "Zenlelin.Pantheon.Skill14", null, 0u, typeof(Skill14ServerAchievement))]
    public sealed class Skill14Achievement : PantheonAchievement {
    }

    public sealed class Skill14ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill16", "Zenlelin.Pantheon.Skill16", null, 0u, typeof(Skill16ServerAchievement))]
    public sealed class Skill16Achievement : PantheonAchievement {
    }

    public sealed class Skill16ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill17", "Zenlelin.Pantheon.Skill17", null, 0u, typeof(Skill17ServerAchievement))]
    public sealed class Skill17Achievement : PantheonAchievement {
    }

    public sealed class Skill17ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill19", "Zenlelin.Pantheon.Skill19", null, 0u, typeof(Skill19ServerAchievement))]
    public sealed class Skill19Achievement : PantheonAchievement {
    }

    public sealed class Skill19ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill20", "Zenlelin.Pantheon.Skill20", null, 0u, typeof(Skill20ServerAchievement))]
    public sealed class Skill20Achievement : PantheonAchievement {
    }

    public sealed class Skill20ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill22", "Zenlelin.Pantheon.Skill22", null, 0u, typeof(Skill22ServerAchievement))]
    public sealed class Skill22Achievement : PantheonAchievement {
    }

    public sealed class Skill22ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill23", "Zenlelin.Pantheon.Skill23", null, 0u, typeof(Skill23ServerAchievement))]
    public sealed class Skill23Achievement : PantheonAchievement {
    }

    public sealed class Skill23ServerAchievement : PantheonServerAchievement {
    }

    /// <summary>
    /// The block follows the same template as every other pair: the identifier is repeated twice,
    /// the prerequisite is null, the reward is zero, and the server type has the matching suffix. A
    /// new entry should copy that whole shape and change all four occurrences of the number.
    /// </summary>
    [RegisterAchievement("Zenlelin.Pantheon.Skill25", "Zenlelin.Pantheon.Skill25", null, 0u, typeof(Skill25ServerAchievement))]
    public sealed class Skill25Achievement : PantheonAchievement {
    }

    public sealed class Skill25ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill26", "Zenlelin.Pantheon.Skill26", null, 0u, typeof(Skill26ServerAchievement))]
    public sealed class Skill26Achievement : PantheonAchievement {
    }

    public sealed class Skill26ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill28", "Zenlelin.Pantheon.Skill28", null, 0u, typeof(Skill28ServerAchievement))]
    public sealed class Skill28Achievement : PantheonAchievement {
    }

    public sealed class Skill28ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill29", "Zenlelin.Pantheon.Skill29", null, 0u, typeof(Skill29ServerAchievement))]
    public sealed class Skill29Achievement : PantheonAchievement {
    }

    public sealed class Skill29ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill31", "Zenlelin.Pantheon.Skill31", null, 0u, typeof(Skill31ServerAchievement))]
    public sealed class Skill31Achievement : PantheonAchievement {
    }

    public sealed class Skill31ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill32", "Zenlelin.Pantheon.Skill32", null, 0u, typeof(Skill32ServerAchievement))]
    public sealed class Skill32Achievement : PantheonAchievement {
    }

    public sealed class Skill32ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill34", "Zenlelin.Pantheon.Skill34", null, 0u, typeof(Skill34ServerAchievement))]
    public sealed class Skill34Achievement : PantheonAchievement {
    }

    public sealed class Skill34ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill35", "Zenlelin.Pantheon.Skill35", null, 0u, typeof(Skill35ServerAchievement))]
    public sealed class Skill35Achievement : PantheonAchievement {
    }

    public sealed class Skill35ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill37", "Zenlelin.Pantheon.Skill37", null, 0u, typeof(Skill37ServerAchievement))]
    public sealed class Skill37Achievement : PantheonAchievement {
    }

    public sealed class Skill37ServerAchievement : PantheonServerAchievement {
    }

    /// <summary>
    /// Thirty-eight falls between the skipped 36 and 39, so the two-entries-then-gap pattern
    /// continues here without change.
    /// </summary>
    [RegisterAchievement("Zenlelin.Pantheon.Skill38", "Zenlelin.Pantheon.Skill38", null, 0u, typeof(Skill38ServerAchievement))]
    public sealed class Skill38Achievement : PantheonAchievement {
    }

    public sealed class Skill38ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill40", "Zenlelin.Pantheon.Skill40", null, 0u, typeof(Skill40ServerAchievement))]
    public sealed class Skill40Achievement : PantheonAchievement {
    }

    public sealed class Skill40ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill41", "Zenlelin.Pantheon.Skill41", null, 0u, typeof(Skill41ServerAchievement))]
    public sealed class Skill41Achievement : PantheonAchievement {
    }

    public sealed class Skill41ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill43", "Zenlelin.Pantheon.Skill43", null, 0u, typeof(Skill43ServerAchievement))]
    public sealed class Skill43Achievement : PantheonAchievement {
    }

    public sealed class Skill43ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill44", "Zenlelin.Pantheon.Skill44", null, 0u, typeof(Skill44ServerAchievement))]
    public sealed class Skill44Achievement : PantheonAchievement {
    }

    public sealed class Skill44ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill46", "Zenlelin.Pantheon.Skill46", null, 0u, typeof(Skill46ServerAchievement))]
    public sealed class Skill46Achievement : PantheonAchievement {
    }

    public sealed class Skill46ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill47", "Zenlelin.Pantheon.Skill47", null, 0u, typeof(Skill47ServerAchievement))]
    public sealed class Skill47Achievement : PantheonAchievement {
    }

    public sealed class Skill47ServerAchievement : PantheonServerAchievement {
    }

    /// <summary>
    /// Some entries have nothing registered after them within a group of three; for example,
    /// Skill49 and Skill50 are followed by Skill52, because 51 is a multiple of three.
    /// </summary>
    [RegisterAchievement("Zenlelin.Pantheon.Skill49", "Zenlelin.Pantheon.Skill49", null, 0u, typeof(Skill49ServerAchievement))]
    public sealed class Skill49Achievement : PantheonAchievement {
    }

    public sealed class Skill49ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill50", "Zenlelin.Pantheon.Skill50", null, 0u, typeof(Skill50ServerAchievement))]
    public sealed class Skill50Achievement : PantheonAchievement {
    }

    public sealed class Skill50ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill52", "Zenlelin.Pantheon.Skill52", null, 0u, typeof(Skill52ServerAchievement))]
    public sealed class Skill52Achievement : PantheonAchievement {
    }

    public sealed class Skill52ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill53", "Zenlelin.Pantheon.Skill53", null, 0u, typeof(Skill53ServerAchievement))]
    public sealed class Skill53Achievement : PantheonAchievement {
    }

    public sealed class Skill53ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill55", "Zenlelin.Pantheon.Skill55", null, 0u, typeof(Skill55ServerAchievement))]
    public sealed class Skill55Achievement : PantheonAchievement {
    }

    public sealed class Skill55ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill56", "Zenlelin.Pantheon.Skill56", null, 0u, typeof(Skill56ServerAchievement))]
    public sealed class Skill56Achievement : PantheonAchievement {
    }

    public sealed class Skill56ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill58", "Zenlelin.Pantheon.Skill58", null, 0u, typeof(Skill58ServerAchievement))]
    public sealed class Skill58Achievement : PantheonAchievement {
    }

    public sealed class Skill58ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill59", "Zenlelin.Pantheon.Skill59", null, 0u, typeof(Skill59ServerAchievement))]
    public sealed class Skill59Achievement : PantheonAchievement {
    }

    public sealed class Skill59ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill61", "Zenlelin.Pantheon.Skill61", null, 0u, typeof(Skill61ServerAchievement))]
    public sealed class Skill61Achievement : PantheonAchievement {
    }

    public sealed class Skill61ServerAchievement : PantheonServerAchievement {
    }

    /// <summary>
    /// Identifiers are compared as plain strings, so the zero padding in single-digit suffixes such
    /// as Skill01 is part of the key.
    /// </summary>
    [RegisterAchievement("Zenlelin.Pantheon.Skill62", "Zenlelin.Pantheon.Skill62", null, 0u, typeof(Skill62ServerAchievement))]
    public sealed class Skill62Achievement : PantheonAchievement {
    }

    public sealed class Skill62ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill64", "Zenlelin.Pantheon.Skill64", null, 0u, typeof(Skill64ServerAchievement))]
    public sealed class Skill64Achievement : PantheonAchievement {
    }

    public sealed class Skill64ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill65", "Zenlelin.Pantheon.Skill65", null, 0u, typeof(Skill65ServerAchievement))]
    public sealed class Skill65Achievement : PantheonAchievement {
    }

    public sealed class Skill65ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill67", "Zenlelin.Pantheon.Skill67", null, 0u, typeof(Skill67ServerAchievement))]
    public sealed class Skill67Achievement : PantheonAchievement {
    }

    public sealed class Skill67ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill68", "Zenlelin.Pantheon.Skill68", null, 0u, typeof(Skill68ServerAchievement))]
    public sealed class Skill68Achievement : PantheonAchievement {
    }

    public sealed class Skill68ServerAchievement : PantheonServerAchievement {
    }

    [RegisterAchievement("Zenlelin.Pantheon.Skill70", "Zenlelin.Pantheon.Skill70", null, 0u, typeof(Skill70ServerAchievement))]
    public sealed class Skill70Achievement : PantheonAchievement {
    }

    public sealed class Skill70ServerAchievement : PantheonServerAchievement {
    }

    /// <summary>
    /// This final pair, Skill71, is the 48th entry. The next suffix under this scheme would be 73,
    /// because 72 is a multiple of three.
    /// </summary>
    [RegisterAchievement("Zenlelin.Pantheon.Skill71", "Zenlelin.Pantheon.Skill71", null, 0u, typeof(Skill71ServerAchievement))]
    public sealed class Skill71Achievement : PantheonAchievement {
    }

    public sealed class Skill71ServerAchievement : PantheonServerAchievement {
    }
}
