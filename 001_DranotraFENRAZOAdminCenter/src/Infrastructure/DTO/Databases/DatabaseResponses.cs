namespace Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.Databases;

internal class RegisterDatabaseResponse
{
}

internal class UnregisterDatabaseResponse
{
}

internal class DatabaseDetailResponse
{
}

internal class TestConnectionResponse
{
}
