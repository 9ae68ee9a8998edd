/*
 * Project roles and operations used in access checks, numbered from one so zero matches no member.
 */
namespace Torveto.Local.Identity;

public enum ProjectRole { Member = 1, Manager = 2, Owner = 3 }

public enum ProjectOperation
{
    Read = 1,
    CreateChat = 2,
    Initialize = 3,
    GenerateKnowledge = 4,
    DecideKnowledge = 5,
    Rename = 6,
    Archive = 7,
    Restore = 8,
    ManageMembership = 9
}
