/*
 * Immutable value record holding a recorder's Guid, name and external id.
 */
namespace Zallevia.Panopto.Service.Domain;

public sealed record RecorderInfo(Guid Id, string Name, string ExternalId);
