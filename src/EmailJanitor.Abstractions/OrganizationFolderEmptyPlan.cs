/*
 * Immutable record holding a plan ID, an account and folder, the folder's UID validity, a message
 * count and an acknowledgement flag; equality compares these values.
 */
using System;
namespace EmailJanitor.Abstractions;

public sealed record OrganizationFolderEmptyPlan(
    Guid PlanId,
    string AccountId,
    string AccountEmail,
    string FolderFullName,
    uint UidValidity,
    int MessageCount,
    bool RequiresProtectedAcknowledgement);
