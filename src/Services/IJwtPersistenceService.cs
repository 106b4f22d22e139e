/*
 * Declares getting or creating a JWT key and ensuring one exists.
 */
using Code.Data;
using Code.Data.NHibernate;
using GitignoreParserNet;

namespace Code.Services;

public interface IJwtPersistenceService
{
    string GetOrCreateJwtKey();
    void EnsureJwtKeyExists();
}
