/*
 * Defines Result, the outcome type carrying a status, a message and an untyped data payload, with
 * success decided by the abstract IsOk. SuccessResult always reports ok and FailureResult never
 * does. Implicit conversions let callers test a Result with if (!result) and return true or false
 * where a Result is expected.
 */
using Results2;
namespace Results2
{
    public abstract partial class Result
    {
        private string _message;
        private ResultStatus _status;
        private object _data;

        protected Result()
        {
        }

        public abstract bool IsOk();

        public string GetMessage()
        {
            return _message;
        }

        public void SetMessage(string value)
        {
            _message = value;
        }

        public ResultStatus GetStatus()
        {
            return _status;
        }

        public void SetStatus(ResultStatus value)
        {
            _status = value;
        }

        public object GetData()
        {
            return _data;
        }

        public void SetData(object value)
        {
            _data = value;
        }

        /// <summary>
        /// Throws NullReferenceException for a null Result, since IsOk is called on it.
        /// </summary>
        public static implicit operator bool (Result result)
        {
            return result.IsOk();
        }
        /// <summary>
        /// For example, returning false yields a FailureResult whose GetMessage is null.
        /// </summary>
        public static implicit operator Result(bool b)
        {
            if (b)
            {
                return new SuccessResults.SuccessResult();
            }
            else
            {
                return new Errors.FailureResult(null);
            }
        }
    }
}

namespace SuccessResults
{
    public class SuccessResult : Results2.Result
    {
        public SuccessResult()
        {
            SetStatus(ResultStatus.None);
            SetMessage(null);
        }

        public override bool IsOk()
        {
            return true;
        }
    }
}

namespace Errors
{
    public class FailureResult : Results2.Result
    {
        public FailureResult(string message)
        {
            SetStatus(ResultStatus.None);
            SetMessage(message);
        }

        public override bool IsOk()
        {
            return false;
        }
    }
}
