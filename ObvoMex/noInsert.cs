/*
 * Declares a class whose only member is one settable string property.
 */
namespace ObvoMex
{
    public class noInsert
    {
    public string serie_factura { get; set; }

    }
}
