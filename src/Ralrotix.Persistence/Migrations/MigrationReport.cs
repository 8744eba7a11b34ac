/*
 * Carries a migration run's outcome: applied entries and the backup path.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed record MigrationReport(IReadOnlyList<string> Applied, string BackupPath);
