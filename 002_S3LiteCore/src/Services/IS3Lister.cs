using S3Lite.Core.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace S3Lite.Core.Services
{
    public interface IS3Lister
    {
        Task<List<S3ObjectItem>> ListObjectsAsync(string bucketName, string? prefix = null, string delimiter = "/");
        Task<bool> ObjectExistsAsync(string bucketName, string key);
    }
}
