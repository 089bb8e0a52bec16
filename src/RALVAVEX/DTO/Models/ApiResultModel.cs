/*
 * Success is computed from Code on every read, so any non-zero code, such as 404, reads as
 * failure.
 */
namespace RALVAVEX.DTO.Models
{
    /// <summary>
    /// 接口返回结果，Code为0表示成功
    /// </summary>
    public class ApiResultModel<T>
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public T Data { get; set; }
        public bool Success => Code == 0;
    }
}
