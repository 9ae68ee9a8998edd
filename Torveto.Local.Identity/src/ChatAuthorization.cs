/*
 * Chat and job operation codes and job kinds, all numbered from one.
 */
namespace Torveto.Local.Identity;

public enum ChatOperation { Read = 1, Append = 2, Compact = 3 }

public enum JobOperation { Read = 1, Cancel = 2 }

public enum JobKind { PrivateChat = 1, ProjectKnowledge = 2 }
