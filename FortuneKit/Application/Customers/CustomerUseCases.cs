/*
 * Customer use cases the shell and the headless exports resolve from the container. Each one is a
 * thin rule over ICustomerRepository; deletion goes ahead at once, the caller having asked.
 */

namespace FortuneKit.Application.Customers;

public sealed class InitializeCustomerStoreUseCase(ICustomerRepository repository)
{
    public Task ExecuteAsync() => repository.InitializeAsync();
}

public sealed class SearchCustomersUseCase(ICustomerRepository repository)
{
    public Task<IReadOnlyList<CustomerSummaryDto>> ExecuteAsync(CustomerSearchQuery query) =>
        repository.SearchAsync(query with { Keyword = (query.Keyword ?? "").Trim() });
}

public sealed class CreateCustomerUseCase(ICustomerRepository repository)
{
    public Task<CustomerDetailDto> ExecuteAsync(CreateCustomerRequest request) =>
        repository.CreateAsync(request);
}

public sealed class UpdateCustomerUseCase(ICustomerRepository repository)
{
    /// <summary>Replaces every field of the customer; throws KeyNotFoundException for an unknown id.</summary>
    public async Task<CustomerDetailDto> ExecuteAsync(string customerId, CreateCustomerRequest request) =>
        await repository.UpdateAsync(customerId, request).ConfigureAwait(false)
        ?? throw new KeyNotFoundException($"顧客 {customerId} が見つかりません。");
}

public sealed class DeleteCustomerUseCase(ICustomerRepository repository)
{
    /// <summary>Deletes without asking: the caller has confirmed. Returns false when the id is unknown.</summary>
    public Task<bool> ExecuteAsync(string customerId) => repository.DeleteAsync(customerId);
}
