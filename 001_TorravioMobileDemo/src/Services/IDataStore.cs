/*
 * Async contract of the item store used by the view models. Besides CRUD and listing, it returns
 * per-warehouse stock for a product and reconfigures its source from a URL.
 */
using Torravio.Mobile.Demo.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torravio.Mobile.Demo.Services
{
    public interface IDataStore<T>
    {
        Task<bool> AddItemAsync(T item);
        Task<bool> UpdateItemAsync(T item);
        Task<bool> DeleteItemAsync(int id);
        Task<T> GetItemAsync(int id);
        Task<IEnumerable<T>> GetItemsAsync(bool forceRefresh = false, string filter = null);
        /// <summary>
        /// Returns stock rows, one per warehouse, for the product with this oid.
        /// </summary>
        Task<List<ZustatekFeeduProduktu>> ZustatekProduktu(int oid);
       Task pouzit(string url);
    }
}
