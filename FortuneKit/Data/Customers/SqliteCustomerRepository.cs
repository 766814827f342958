/*
 * ICustomerRepository on the program's SQLite file. Dates are stored as ISO text (birth date
 * yyyy-MM-dd, birth time HH:mm:ss, timestamps as UTC round-trip text, which sorts in time order),
 * gender as its enum name. Every value goes in as a parameter. All awaits use ConfigureAwait(false)
 * because the shell waits on these tasks synchronously from the UI thread.
 */
using System.Globalization;
using FortuneKit.Application.Customers;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Customers;

public sealed class SqliteCustomerRepository(ISqliteConnectionFactory connectionFactory) : ICustomerRepository
{
    private const string CustomerColumns =
        "customer_id, display_name, kana, birth_date, birth_time, gender, phone, memo, created_at, updated_at";
    private const string SessionColumns =
        "session_id, customer_id, rule_set_id, theme, optional_note_text, gender_display_name, intake_date_text, intake_time_text, intake_gender_input, created_at";

    public async Task InitializeAsync()
    {
        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await ExecuteAsync(connection, null, """
            CREATE TABLE IF NOT EXISTS customers (
                customer_id  TEXT PRIMARY KEY,
                display_name TEXT NOT NULL,
                kana         TEXT NOT NULL DEFAULT '',
                birth_date   TEXT NOT NULL,
                birth_time   TEXT NULL,
                gender       TEXT NOT NULL,
                phone        TEXT NOT NULL DEFAULT '',
                memo         TEXT NOT NULL DEFAULT '',
                created_at   TEXT NOT NULL,
                updated_at   TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS reading_sessions (
                session_id          TEXT PRIMARY KEY,
                customer_id         TEXT NOT NULL,
                rule_set_id         TEXT NOT NULL,
                theme               TEXT NOT NULL,
                optional_note_text  TEXT NOT NULL DEFAULT '',
                gender_display_name TEXT NOT NULL DEFAULT '',
                intake_date_text    TEXT NOT NULL DEFAULT '',
                intake_time_text    TEXT NOT NULL DEFAULT '',
                intake_gender_input TEXT NOT NULL DEFAULT '',
                created_at          TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_reading_sessions_customer ON reading_sessions (customer_id, created_at);
            """).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CustomerSummaryDto>> SearchAsync(CustomerSearchQuery query)
    {
        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT c.customer_id, c.display_name, c.kana, c.birth_date, c.birth_time, c.gender,
                   (SELECT s.theme FROM reading_sessions s WHERE s.customer_id = c.customer_id
                    ORDER BY s.created_at DESC, s.rowid DESC LIMIT 1)
            FROM customers c
            WHERE $keyword = ''
               OR c.display_name LIKE $pattern ESCAPE '\'
               OR c.kana LIKE $pattern ESCAPE '\'
               OR c.phone LIKE $pattern ESCAPE '\'
               OR c.memo LIKE $pattern ESCAPE '\'
            ORDER BY c.created_at DESC, c.rowid DESC
            LIMIT $take OFFSET $skip
            """;
        var keyword = query.Keyword ?? "";
        command.Parameters.AddWithValue("$keyword", keyword);
        command.Parameters.AddWithValue("$pattern", "%" + EscapeLike(keyword) + "%");
        command.Parameters.AddWithValue("$take", query.Take);
        command.Parameters.AddWithValue("$skip", Math.Max(0, query.Skip));

        var items = new List<CustomerSummaryDto>();
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            items.Add(new CustomerSummaryDto(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                ParseDate(reader.GetString(3)),
                reader.IsDBNull(4) ? null : ParseTime(reader.GetString(4)),
                ParseGender(reader.GetString(5)),
                reader.IsDBNull(6) ? null : reader.GetString(6)));
        }
        return items;
    }

    public async Task<CustomerDetailDto> CreateAsync(CreateCustomerRequest request)
    {
        var now = DateTimeOffset.UtcNow;
        var customer = new CustomerDetailDto(
            Guid.NewGuid().ToString("N"), request.DisplayName, request.Kana, request.BirthDate, request.BirthTime,
            request.Gender, request.Phone, request.Memo, now, now);

        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            INSERT INTO customers ({CustomerColumns})
            VALUES ($id, $name, $kana, $birthDate, $birthTime, $gender, $phone, $memo, $createdAt, $updatedAt)
            """;
        AddCustomerParameters(command, customer.CustomerId, request, now);
        command.Parameters.AddWithValue("$createdAt", FormatStamp(now));
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        return customer;
    }

    public async Task<CustomerDetailDto?> UpdateAsync(string customerId, CreateCustomerRequest request)
    {
        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                UPDATE customers
                SET display_name = $name, kana = $kana, birth_date = $birthDate, birth_time = $birthTime,
                    gender = $gender, phone = $phone, memo = $memo, updated_at = $updatedAt
                WHERE customer_id = $id
                """;
            AddCustomerParameters(command, customerId, request, DateTimeOffset.UtcNow);
            if (await command.ExecuteNonQueryAsync().ConfigureAwait(false) == 0)
                return null;
        }

        await using var select = connection.CreateCommand();
        select.CommandText = $"SELECT {CustomerColumns} FROM customers WHERE customer_id = $id";
        select.Parameters.AddWithValue("$id", customerId);
        await using var reader = await select.ExecuteReaderAsync().ConfigureAwait(false);
        await reader.ReadAsync().ConfigureAwait(false);
        return new CustomerDetailDto(
            reader.GetString(0), reader.GetString(1), reader.GetString(2), ParseDate(reader.GetString(3)),
            reader.IsDBNull(4) ? null : ParseTime(reader.GetString(4)), ParseGender(reader.GetString(5)),
            reader.GetString(6), reader.GetString(7), ParseStamp(reader.GetString(8)), ParseStamp(reader.GetString(9)));
    }

    public async Task<bool> DeleteAsync(string customerId)
    {
        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);
        await ExecuteAsync(connection, transaction, "DELETE FROM reading_sessions WHERE customer_id = $id", customerId).ConfigureAwait(false);
        var deleted = await ExecuteAsync(connection, transaction, "DELETE FROM customers WHERE customer_id = $id", customerId).ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
        return deleted > 0;
    }

    public async Task<ReadingSessionDto> AddReadingSessionAsync(CreateReadingSessionRequest request)
    {
        var session = new ReadingSessionDto(
            Guid.NewGuid().ToString("N"), request.CustomerId, request.RuleSetId ?? "", request.Theme ?? "",
            request.OptionalNoteText ?? "", request.GenderDisplayName ?? "", request.IntakeDateText ?? "",
            request.IntakeTimeText ?? "", request.IntakeGenderInput ?? "", DateTimeOffset.UtcNow);

        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            INSERT INTO reading_sessions ({SessionColumns})
            VALUES ($id, $customerId, $ruleSetId, $theme, $note, $genderName, $dateText, $timeText, $genderInput, $createdAt)
            """;
        command.Parameters.AddWithValue("$id", session.SessionId);
        command.Parameters.AddWithValue("$customerId", session.CustomerId);
        command.Parameters.AddWithValue("$ruleSetId", session.RuleSetId);
        command.Parameters.AddWithValue("$theme", session.Theme);
        command.Parameters.AddWithValue("$note", session.OptionalNoteText);
        command.Parameters.AddWithValue("$genderName", session.GenderDisplayName);
        command.Parameters.AddWithValue("$dateText", session.IntakeDateText);
        command.Parameters.AddWithValue("$timeText", session.IntakeTimeText);
        command.Parameters.AddWithValue("$genderInput", session.IntakeGenderInput);
        command.Parameters.AddWithValue("$createdAt", FormatStamp(session.CreatedAt));
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        return session;
    }

    public async Task<IReadOnlyList<ReadingSessionDto>> ListReadingSessionsAsync(string customerId, int take)
    {
        await using var connection = await connectionFactory.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT {SessionColumns} FROM reading_sessions
            WHERE customer_id = $customerId
            ORDER BY created_at DESC, rowid DESC
            LIMIT $take
            """;
        command.Parameters.AddWithValue("$customerId", customerId);
        command.Parameters.AddWithValue("$take", take);

        var sessions = new List<ReadingSessionDto>();
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            sessions.Add(new ReadingSessionDto(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7),
                reader.GetString(8), ParseStamp(reader.GetString(9))));
        }
        return sessions;
    }

    private static void AddCustomerParameters(SqliteCommand command, string customerId, CreateCustomerRequest request, DateTimeOffset updatedAt)
    {
        command.Parameters.AddWithValue("$id", customerId);
        command.Parameters.AddWithValue("$name", request.DisplayName);
        command.Parameters.AddWithValue("$kana", request.Kana);
        command.Parameters.AddWithValue("$birthDate", request.BirthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$birthTime",
            request.BirthTime is { } time ? time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : DBNull.Value);
        command.Parameters.AddWithValue("$gender", request.Gender.ToString());
        command.Parameters.AddWithValue("$phone", request.Phone);
        command.Parameters.AddWithValue("$memo", request.Memo);
        command.Parameters.AddWithValue("$updatedAt", FormatStamp(updatedAt));
    }

    private static async Task<int> ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, string? id = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        if (id is not null)
            command.Parameters.AddWithValue("$id", id);
        return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static string EscapeLike(string text) =>
        text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    private static DateOnly ParseDate(string text) => DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static TimeOnly ParseTime(string text) => TimeOnly.ParseExact(text, "HH:mm:ss", CultureInfo.InvariantCulture);

    private static Gender ParseGender(string text) => Enum.TryParse<Gender>(text, out var gender) ? gender : Gender.Unknown;

    internal static string FormatStamp(DateTimeOffset value) => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    internal static DateTimeOffset ParseStamp(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
