using System.Threading.Tasks;
using Quavefen.Models;

namespace Quavefen.Services
{
    /// <summary>
    /// The customer's sonics on the back end; registered in App.
    /// </summary>
    public interface ICustomerSonicService
    {
        Task<CustomerSonicListResponseModel> GetCustomerSonicsAsync();

        Task<ActivateCustomerSonicResponse> ActivateCustomerSonicAsync(DBSonicModel dbSonicModel);

        Task<DeleteCustomerSonicResponse> DeleteCustomerSonicAsync(DBSonicModel dbSonicModel);
    }
}
