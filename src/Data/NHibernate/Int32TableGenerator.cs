/*
 * Wraps NHibernate's table-based id generator so that a long result is converted to an int, while
 * any other result is returned unchanged.
 */
using NHibernate.Engine;
using NHibernate.Id;

namespace Code.Data.NHibernate
{
    public class Int32TableGenerator : TableGenerator
    {
        public override object Generate(ISessionImplementor session, object obj)
        {
            var result = base.Generate(session, obj);

            if (result is long longValue)
            {
                return IdentifierGeneratorFactory.CreateNumber(longValue, typeof(int));
            }

            return result;
        }
    }
}
