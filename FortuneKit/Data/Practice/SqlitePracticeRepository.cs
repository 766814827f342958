/*
 * IPracticeRepository on the program's SQLite file. The scheduled time is kept twice: as round-trip
 * text with the offset it was entered in, and as UTC ticks for ordering and range sums. Every value
 * goes in as a parameter; awaits use ConfigureAwait(false) because the shell waits synchronously.
 */
using System.Globalization;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Sqlite;

namespace FortuneKit.Data.Practice;

public sealed class SqlitePracticeRepository(ISqliteConnectionFactory connectionFactory) : IPracticeRepository
{
    public async Task InitializeAsync()
    {
        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS appointments (
                appointment_id      TEXT PRIMARY KEY,
                customer_name       TEXT NOT NULL,
                scheduled_at        TEXT NOT NULL,
                scheduled_utc_ticks INTEGER NOT NULL,
                fee                 INTEGER NOT NULL,
                theme               TEXT NOT NULL DEFAULT '',
                status              TEXT NOT NULL DEFAULT '',
                memo                TEXT NOT NULL DEFAULT '',
                created_at          TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_appointments_scheduled ON appointments (scheduled_utc_ticks);
            """;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task<AppointmentDto> AddAsync(CreateAppointmentRequest request)
    {
        // An unspecified DateTime is taken as local time, with the offset that applied on that date.
        var scheduled = new DateTimeOffset(request.ScheduledAt.Kind == DateTimeKind.Utc
            ? request.ScheduledAt.ToLocalTime()
            : DateTime.SpecifyKind(request.ScheduledAt, DateTimeKind.Local));
        var appointment = new AppointmentDto(
            Guid.NewGuid().ToString("N"), request.CustomerName, scheduled, request.Fee,
            request.Theme, request.Status, request.Memo);

        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO appointments (appointment_id, customer_name, scheduled_at, scheduled_utc_ticks, fee, theme, status, memo, created_at)
            VALUES ($id, $name, $scheduledAt, $ticks, $fee, $theme, $status, $memo, $createdAt)
            """;
        command.Parameters.AddWithValue("$id", appointment.AppointmentId);
        command.Parameters.AddWithValue("$name", appointment.CustomerName);
        command.Parameters.AddWithValue("$scheduledAt", scheduled.ToString("o", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$ticks", scheduled.UtcTicks);
        command.Parameters.AddWithValue("$fee", appointment.Fee);
        command.Parameters.AddWithValue("$theme", appointment.Theme);
        command.Parameters.AddWithValue("$status", appointment.Status);
        command.Parameters.AddWithValue("$memo", appointment.Memo);
        command.Parameters.AddWithValue("$createdAt", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        return appointment;
    }

    public async Task<IReadOnlyList<AppointmentDto>> ListAsync(int take)
    {
        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT appointment_id, customer_name, scheduled_at, fee, theme, status, memo
            FROM appointments
            ORDER BY scheduled_utc_ticks DESC, rowid DESC
            LIMIT $take
            """;
        command.Parameters.AddWithValue("$take", take);

        var items = new List<AppointmentDto>();
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            items.Add(new AppointmentDto(
                reader.GetString(0),
                reader.GetString(1),
                DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetInt32(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6)));
        }
        return items;
    }

    public async Task<(int Count, long Revenue)> SumAsync(DateTimeOffset from, DateTimeOffset to)
    {
        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COUNT(*), COALESCE(SUM(fee), 0) FROM appointments
            WHERE scheduled_utc_ticks >= $from AND scheduled_utc_ticks < $to
            """;
        command.Parameters.AddWithValue("$from", from.UtcTicks);
        command.Parameters.AddWithValue("$to", to.UtcTicks);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        await reader.ReadAsync().ConfigureAwait(false);
        return (reader.GetInt32(0), reader.GetInt64(1));
    }
}
