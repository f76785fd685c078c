/*
 * Distinguishes recommendations to organize a message from recommendations to trash it.
 */
namespace EmailJanitor.Abstractions;

public enum OrganizationRecommendationKind
{
    Organize,
    Trash
}
