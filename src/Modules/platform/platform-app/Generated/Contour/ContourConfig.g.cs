using System;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;
using SAL.API;
using SAL.API.Model;
using SAL.API.Schema;
using SAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Linq;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using SAL.CRUD.Core;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations;
using SAL.CRUD.Core.Settings;
using SAL.CRUD.Core.Syntax;
using SAL.CRUD.Core.Syntax.QueryFilter;
using SAL.CRUD.Core.Syntax.QueryFilter.Parsing;

namespace CRUD.Contour
{
    /// <summary>
    /// Конфигурация модели Contour.
    /// </summary>
    public static class ContourConfig
    {
        /// <summary>
        /// Конфигурация модели ( метаданные модели )
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
        {
            Name = "Contour",
            Table = "hub.contours",
            ServiceType = "Contours",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Properties = new PropertyConfig[]
            {
                new PropertyConfig
                {
                    Name = "ProjectId",
                    Type = "long",
                    IsRequired = true,
                },
                new PropertyConfig
                {
                    Name = "ServerId",
                    Type = "long",
                    IsRequired = true,
                },
                new PropertyConfig
                {
                    Name = "Name",
                    Type = "string",
                    IsRequired = true,
                },
                new PropertyConfig
                {
                    Name = "Domain",
                    Type = "string",
                    IsRequired = true,
                },
                new PropertyConfig
                {
                    Name = "Mode",
                    Type = "string",
                    IsRequired = true,
                    Enums = [ "dynamic", "sealed" ],
                },
                new PropertyConfig
                {
                    Name = "Branch",
                    Type = "string",
                },
                new PropertyConfig
                {
                    Name = "AppVersion",
                    Type = "string",
                },
                new PropertyConfig
                {
                    Name = "Status",
                    Type = "string",
                    IsRequired = true,
                    Enums = [ "creating", "running", "stopped" ],
                },
                new PropertyConfig
                {
                    Name = "CreatedAt",
                    Type = "DateTime?",
                },
                new PropertyConfig
                {
                    Name = "UpdatedAt",
                    Type = "DateTime?",
                },
            },
            Handlers = [
                "Add",
                "AddList",
                "Delete",
                "DeleteAll",
                "DeleteList",
                "Get",
                "GetAll",
                "GetList",
                "QueryFilter",
                "QueryFilterFirst",
                "QueryFilterSingle",
                "Update",
                "UpdateList",
                "Config",
            ],
        };
    }
}
