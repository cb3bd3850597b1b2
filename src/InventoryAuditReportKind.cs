/*
 * Enumerates three inventory audit report kinds: join, checkpoint and logout.
 */
namespace LanbeNor;

internal enum InventoryAuditReportKind
{
  Join,
  Checkpoint,
  Logout
}
