/*
 * Assembles the handler set for the AdapterImage model, pairing an AdapterImageProvider service
 * with command handlers registered by name.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;

using Dapper;

using SAL.Schema.Filters;


namespace CRUD.Models.AdapterImage;

public static class AdapterImageModelManager
{
    /// <summary>
    /// Rebuilt on each read. Only Add, AddList and Delete have entries, and each pairs the handler
    /// type with a factory that builds it with a null manager.
    /// </summary>
    public static ModelHandlers Value => new ModelHandlers
    {
        Service = new AdapterImageProvider(),

        Commands = new Dictionary<string, CommandHandler>
        {
            ["Add"] = new(typeof(AdapterImageAddCommandHandler), () => new AdapterImageAddCommandHandler(null)),
            ["AddList"] = new(typeof(AdapterImageAddListCommandHandler), () => new AdapterImageAddListCommandHandler(null)),
            ["Delete"] = new(typeof(AdapterImageDeleteCommandHandler), () => new AdapterImageDeleteCommandHandler(null)),
        }
    };
}
