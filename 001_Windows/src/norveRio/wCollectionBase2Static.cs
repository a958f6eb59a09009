using System;
using System.Linq.Expressions;
using MongoDB.Driver;

namespace norveRio
{
    public static class wCollectionBase2Static
    {
        /// <summary>
        /// 값이 null 이거나 빈 문자열이면 필드를 unset, 아니면 set
        /// </summary>
        public static UpdateDefinition<TDocument> SetOrUnset<TDocument, TField>(UpdateDefinitionBuilder<TDocument> U, Expression<Func<TDocument, TField>> field, TField value)
        {
            if (isEmpty(value))
                return U.Unset(new ExpressionFieldDefinition<TDocument>(field));

            return U.Set(field, value);
        }

        /// <summary>
        /// 이어 붙이는 형식: 값이 null 이거나 빈 문자열이면 필드를 unset, 아니면 set
        /// </summary>
        public static UpdateDefinition<TDocument> SetOrUnset<TDocument, TField>(this UpdateDefinition<TDocument> update, Expression<Func<TDocument, TField>> field, TField value)
        {
            if (isEmpty(value))
                return update.Unset(new ExpressionFieldDefinition<TDocument>(field));

            return update.Set(field, value);
        }

        static bool isEmpty<TField>(TField value)
        {
            return value is null || (value is string text && text.Length == 0);
        }
    }
}
