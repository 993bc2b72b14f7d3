/*
 * Declares the AdapterImage service as a ModelService that adds nothing, so it behaves as its
 * base.
 */
using CRUD.Core.Implementations;

namespace CRUD.Models.AdapterImage;

public class AdapterImageProvider : ModelService
{
}
