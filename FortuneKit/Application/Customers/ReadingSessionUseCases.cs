/*
 * Reading history: the shell stores one session each time a reading runs for a selected customer,
 * and lists them newest first on the customer screen and the visitor prep sheet.
 */
namespace FortuneKit.Application.Customers;

public sealed class CreateReadingSessionUseCase(ICustomerRepository repository)
{
    public Task<ReadingSessionDto> ExecuteAsync(CreateReadingSessionRequest request) =>
        repository.AddReadingSessionAsync(request);
}

public sealed class ListReadingSessionsUseCase(ICustomerRepository repository)
{
    public Task<IReadOnlyList<ReadingSessionDto>> ExecuteAsync(string customerId, int take) =>
        repository.ListReadingSessionsAsync(customerId, take);
}
