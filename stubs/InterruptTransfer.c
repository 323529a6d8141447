// Stand-in for the device maker's InterruptTransfer.dll, which cannot be had here: a small
// Windows DLL that talks to the HID device through Windows' own HID API (setupapi and hid).
// It exports only the three functions that MainWindow resolves; the maker's DLL may take its place.
#include <windows.h>
#include <setupapi.h>
#include <hidsdi.h>
#include <hidpi.h>
#include <stdlib.h>
#include <string.h>

typedef void (WINAPI *ReadCallback)(BYTE *pByteIn, int nLength);

static HANDLE m_hDevice = INVALID_HANDLE_VALUE;
static WCHAR m_szPath[1024];
static HIDP_CAPS m_caps;
static ReadCallback m_pfnRead;
static int m_nReadLength;

// Opens the first present HID interface whose vendor, product, usage and usage page match.
__declspec(dllexport) BOOL WINAPI GetHidHandle(int iVid, int iPid, int iUsage, int iUsagePage)
{
    GUID guid;
    SP_DEVICE_INTERFACE_DATA ifData;
    struct { SP_DEVICE_INTERFACE_DETAIL_DATA_W d; WCHAR rest[1024]; } detail;
    DWORD i;

    if (m_hDevice != INVALID_HANDLE_VALUE)
        CloseHandle(m_hDevice);
    m_hDevice = INVALID_HANDLE_VALUE;

    HidD_GetHidGuid(&guid);
    HDEVINFO hDevInfo = SetupDiGetClassDevsW(&guid, NULL, NULL, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
    if (hDevInfo == INVALID_HANDLE_VALUE)
        return FALSE;

    ifData.cbSize = sizeof(ifData);
    for (i = 0; m_hDevice == INVALID_HANDLE_VALUE && SetupDiEnumDeviceInterfaces(hDevInfo, NULL, &guid, i, &ifData); i++)
    {
        detail.d.cbSize = sizeof(detail.d);
        if (!SetupDiGetDeviceInterfaceDetailW(hDevInfo, &ifData, &detail.d, sizeof(detail), NULL, NULL))
            continue;
        HANDLE h = CreateFileW(detail.d.DevicePath, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE,
            NULL, OPEN_EXISTING, 0, NULL);
        if (h == INVALID_HANDLE_VALUE)
            continue;

        HIDD_ATTRIBUTES attr;
        PHIDP_PREPARSED_DATA pData;
        HIDP_CAPS caps;
        attr.Size = sizeof(attr);
        BOOL bMatch = HidD_GetAttributes(h, &attr) && attr.VendorID == iVid && attr.ProductID == iPid
            && HidD_GetPreparsedData(h, &pData);
        if (bMatch)
        {
            bMatch = HidP_GetCaps(pData, &caps) == HIDP_STATUS_SUCCESS && caps.Usage == iUsage && caps.UsagePage == iUsagePage;
            HidD_FreePreparsedData(pData);
        }
        if (bMatch)
        {
            m_hDevice = h;
            m_caps = caps;
            lstrcpynW(m_szPath, detail.d.DevicePath, ARRAYSIZE(m_szPath));
        }
        else
            CloseHandle(h);
    }
    SetupDiDestroyDeviceInfoList(hDevInfo);
    return m_hDevice != INVALID_HANDLE_VALUE;
}

// Sends one output report: report id 0, then the nLength bytes, OutputReportByteLength bytes in all.
__declspec(dllexport) BOOL WINAPI InterruptTransfer_Write(BYTE *byteOut, int nLength)
{
    DWORD dwWritten;

    if (m_hDevice == INVALID_HANDLE_VALUE || m_caps.OutputReportByteLength == 0)
        return FALSE;
    BYTE *pReport = calloc(m_caps.OutputReportByteLength, 1);
    int nCopy = nLength < m_caps.OutputReportByteLength - 1 ? nLength : m_caps.OutputReportByteLength - 1;
    memcpy(pReport + 1, byteOut, nCopy);
    BOOL bReturn = WriteFile(m_hDevice, pReport, m_caps.OutputReportByteLength, &dwWritten, NULL);
    free(pReport);
    return bReturn;
}

// Reads input reports on a handle of its own, so that writes are not held up, until a read fails.
static DWORD WINAPI ReadThread(LPVOID pParam)
{
    DWORD dwRead;
    int nSize = m_caps.InputReportByteLength > m_nReadLength + 1 ? m_caps.InputReportByteLength : m_nReadLength + 1;
    HANDLE h = CreateFileW(m_szPath, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, NULL, OPEN_EXISTING, 0, NULL);
    if (h == INVALID_HANDLE_VALUE)
        return 0;

    BYTE *pReport = calloc(nSize, 1);
    while (ReadFile(h, pReport, m_caps.InputReportByteLength, &dwRead, NULL))
        m_pfnRead(pReport + 1, m_nReadLength);
    CloseHandle(h);
    free(pReport);
    return 0;
}

// Keeps the callback and starts the read thread; returns at once.
__declspec(dllexport) BOOL WINAPI SetInterruptTransferReadEvent(int nLength, ReadCallback CallBackFun)
{
    if (m_hDevice == INVALID_HANDLE_VALUE || m_caps.InputReportByteLength == 0)
        return FALSE;
    m_nReadLength = nLength;
    m_pfnRead = CallBackFun;
    HANDLE hThread = CreateThread(NULL, 0, ReadThread, NULL, 0, NULL);
    if (hThread == NULL)
        return FALSE;
    CloseHandle(hThread);
    return TRUE;
}
