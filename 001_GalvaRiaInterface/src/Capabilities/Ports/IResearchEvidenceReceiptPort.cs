/*
 * Interface that issues research evidence receipts and looks them up by id and owner.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IResearchEvidenceReceiptPort
{
    string Issue(ResearchEvidenceReceipt receipt);

    ResearchEvidenceLookup Find(string evidenceId, string owner);
}
