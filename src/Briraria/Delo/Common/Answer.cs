/*
 * Holds one step of a conditional chain: an input value, a function producing the result, and
 * whether this step's condition matched. A step built from a parent reads its value through the
 * parent chain, so every later step sees the value the chain started with. Result can be read only
 * on a matched step.
 */
using System;

namespace Briraria.Delo.Common
{
    public class Answer<T, R>
    {
        private Answer(Func<T, R> result, bool success)
        {
            Result = result;
            Success = success;
        }

        /// <summary>
        /// Links a new step to an earlier one; _value is left unset because Value is read through
        /// Parent.
        /// </summary>
        public Answer(Answer<T, R> parent, Func<T, R> result, bool success)
            : this(result, success)
        {
            Parent = parent;
        }

        public Answer(T value, Func<T, R> result, bool success)
            : this(result, success)
        {
            Value = value;
        }


        public Answer<T, R> Parent { get; private set; }
        public bool Success { get; private set; }


        public T _value;
        public T Value
        {
            get
            {
                // Walks up the Parent links until it reaches a step with no parent, and returns
                // that step's stored value.
                if (Parent == null)
                {
                    return _value;
                }
                else
                {
                    return Parent.Value;
                }
            }
            private set 
            { 
                _value = value; 
            }

        }

        public Func<T, R> _result;
        public Func<T, R> Result
        {
            get
            {
                // On an unmatched step this throws; ExpressionExtender.Default returns its
                // fallback before reading Result.
                if (Success == true)
                {
                    return _result;
                }

                throw new Exception("Cannot find the solution. Probably \"Default(...)\" is missing");
            }
            private set { _result = value; }
        }
    }
}
