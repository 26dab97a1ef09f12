using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace MelroVan.Binders
{
    public partial class ReportViewModelBinder : IModelBinder
    {
    }
}
