/*
 * Enumerates the outcomes that deleting a custom organization folder can report.
 */
namespace EmailJanitor.Abstractions;

public enum OrganizationFolderDeletionStatus
{
    Deleted,
    NotFound,
    NotEmpty,
    Blocked
}
