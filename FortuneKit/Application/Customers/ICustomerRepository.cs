/*
 * Storage of customers and their reading sessions. A customer's sessions belong to it: deleting the
 * customer deletes them too.
 */
namespace FortuneKit.Application.Customers;

public interface ICustomerRepository
{
    /// <summary>Creates the tables when they do not exist yet; safe to call on every start.</summary>
    Task InitializeAsync();

    /// <summary>Newest customer first.</summary>
    Task<IReadOnlyList<CustomerSummaryDto>> SearchAsync(CustomerSearchQuery query);

    Task<CustomerDetailDto> CreateAsync(CreateCustomerRequest request);

    /// <summary>Returns null when no customer has this id.</summary>
    Task<CustomerDetailDto?> UpdateAsync(string customerId, CreateCustomerRequest request);

    /// <summary>Returns false when no customer has this id.</summary>
    Task<bool> DeleteAsync(string customerId);

    Task<ReadingSessionDto> AddReadingSessionAsync(CreateReadingSessionRequest request);

    /// <summary>Newest session first.</summary>
    Task<IReadOnlyList<ReadingSessionDto>> ListReadingSessionsAsync(string customerId, int take);
}
