namespace CRUD.Models.Event;

using System.Collections.Generic;
using Newtonsoft.Json.Linq;

/// <summary>Поля новой записи модели 'Event' (Add, AddList)</summary>
public record EventAddDTO(string Name, string Description, JArray Properties, string Exposure, string Layer);

/// <summary>Результат действия над одной записью модели 'Event'</summary>
public record EventItemResultDTO(JObject Model);

/// <summary>Результат действия над списком записей модели 'Event'</summary>
public record EventListResultDTO(IEnumerable<JObject> Models);

/// <summary>Страница записей модели 'Event' и число всех записей, отвечающих фильтру</summary>
public record EventResultWithMetaDTO(IEnumerable<JObject> Models, int TotalCount);
