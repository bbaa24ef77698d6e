/*
 * MEF metadata attribute that exports a class as a ServicePiece and attaches the given Name as
 * export metadata; one per class.
 */
using System;
using System.ComponentModel.Composition;
using Intel.SBA.Common.Contracts;

namespace Intel.SBA.WindowsService
{
    [MetadataAttribute, AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    internal class ServiceAttribute : ExportAttribute
    {
        public ServiceAttribute(string name)
            : base(typeof(ServicePiece))
        {
            this.Name = name;
        }

        public string Name { get; set; }
    }
}
