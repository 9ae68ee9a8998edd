/*
 * Test classes run one after another: the PDF renderer's native library (Docnet/pdfium) used by
 * OCR was seen to crash the test host now and then while other test classes ran beside it.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]
