/*
 * Stand-in for can_bootloader, the native driver of the USB-CAN adapter (a device, not rebuilt
 * here). It links to the instrument stand-in (stubs/Instrument) over TCP on 127.0.0.1, port
 * 20000 + PortNum or the port in CAN_BOOTLOADER_PORT, with the gateway's 13-byte frames,
 * and hands every received frame to the callback as a CAN_msg*.
 * The bootloader calls answer as an adapter with one node (address 1) would.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

enum { CAN_ERR_TRANS = 0, CAN_OK = 1, CAN_ERR_PARAM = 4, CAN_ERR_TIMEOUT = 5 };
enum { CAN_SUCCESS = 0, CAN_BL_ERR_CONFIG = -20, CAN_BL_ERR_SEND = -21, CAN_BL_ERR_TIME_OUT = -22 };
#define CAN_BAUD_ID 0x1FFFED0u
#define CAN_BL_APP 0xAAAAAAAAu
#define NODE_ADDR 1
#define FLASH_SIZE (256u * 1024u)

#pragma pack(push, 1)
typedef struct
{
    uint32_t id;
    uint8_t Data[8];
    uint8_t len, ch, format, type;
} CAN_msg;
typedef struct
{
    char DevName[36];
} DEV_LIST;
typedef struct
{
    uint8_t Erase, WriteInfo, Write, Check, SetBaudRate, Excute, CmdSuccess, CmdFaild;
} CBL_CMD_LIST;
#pragma pack(pop)

typedef void (*RxCallBackFunc)(void *pParam, void *pData, uint32_t len);

static int link_fd = -1;
static pthread_t link_thread;
static pthread_mutex_t send_lock = PTHREAD_MUTEX_INITIALIZER;
static RxCallBackFunc rx_callback;
static void *rx_param;
static uint32_t baud_rate;
static CAN_msg last_frame;
static int has_last_frame;
static int bl_ready;
static uint32_t node_type = CAN_BL_APP;
static uint32_t erased_size;
static uint8_t send_result[8];

static void *receive_loop(void *arg)
{
    int fd = (int)(intptr_t)arg;
    uint8_t frame[13];
    for (;;)
    {
        size_t got = 0;
        while (got < sizeof frame)
        {
            ssize_t n = recv(fd, frame + got, sizeof frame - got, 0);
            if (n <= 0) return NULL;
            got += (size_t)n;
        }
        CAN_msg msg;
        memset(&msg, 0, sizeof msg);
        msg.format = frame[0] >> 7 & 1;
        msg.type = frame[0] >> 6 & 1;
        msg.len = frame[0] & 0x0F;
        msg.id = frame[1] | frame[2] << 8 | frame[3] << 16 | (uint32_t)frame[4] << 24;
        memcpy(msg.Data, frame + 5, 8);
        last_frame = msg;
        has_last_frame = 1;
        if (rx_callback) rx_callback(rx_param, &msg, 1);
    }
}

int CAN_BL_CloseDevice(void)
{
    if (link_fd < 0) return 1;
    shutdown(link_fd, SHUT_RDWR);
    pthread_join(link_thread, NULL);
    close(link_fd);
    link_fd = -1;
    return 1;
}

int CAN_BL_OpenDevice(int PortNum, int BaudRate)
{
    CAN_BL_CloseDevice();
    const char *port = getenv("CAN_BOOTLOADER_PORT");
    struct sockaddr_in addr;
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons((uint16_t)(port ? atoi(port) : 20000 + PortNum));
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    int one = 1;
    if (fd >= 0) setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0)
    {
        if (fd >= 0) close(fd);
        return 0;
    }
    link_fd = fd;
    baud_rate = (uint32_t)BaudRate;
    pthread_create(&link_thread, NULL, receive_loop, (void *)(intptr_t)fd);
    return 1;
}

int CAN_BL_ScanDevice(DEV_LIST *pDevName)
{
    memset(pDevName, 0, sizeof *pDevName);
    strcpy(pDevName->DevName, "USB-CAN stand-in");
    return 1;
}

void SetRxPackageCallBack(RxCallBackFunc func, void *pParam)
{
    rx_callback = func;
    rx_param = pParam;
}

int SetConfigValue(uint32_t dwID, void *pValueBuf, uint32_t *pdwLen, uint32_t dwTimeOut)
{
    (void)dwTimeOut;
    if (dwID != CAN_BAUD_ID || *pdwLen < sizeof baud_rate) return CAN_ERR_PARAM;
    memcpy(&baud_rate, pValueBuf, sizeof baud_rate);
    return CAN_OK;
}

int GetConfigValue(uint32_t dwID, void *pValueBuf, uint32_t *pdwLen, uint32_t dwTimeOut)
{
    (void)dwTimeOut;
    if (dwID != CAN_BAUD_ID || *pdwLen < sizeof baud_rate) return CAN_ERR_PARAM;
    memcpy(pValueBuf, &baud_rate, sizeof baud_rate);
    *pdwLen = sizeof baud_rate;
    return CAN_OK;
}

int SendCANMessage(CAN_msg *pMsg, uint32_t dwTimeout)
{
    (void)dwTimeout;
    uint8_t frame[13];
    frame[0] = (uint8_t)((pMsg->format ? 0x80 : 0) | (pMsg->type ? 0x40 : 0) | (pMsg->len & 0x0F));
    for (int i = 0; i < 4; i++) frame[1 + i] = (uint8_t)(pMsg->id >> (8 * i));
    memcpy(frame + 5, pMsg->Data, 8);
    pthread_mutex_lock(&send_lock);
    int ok = link_fd >= 0 && send(link_fd, frame, sizeof frame, MSG_NOSIGNAL) == (ssize_t)sizeof frame;
    pthread_mutex_unlock(&send_lock);
    return ok ? CAN_OK : CAN_ERR_TRANS;
}

int RecvCANMessage(CAN_msg *pMsg, uint32_t dwTimeout)
{
    (void)dwTimeout;
    if (!has_last_frame) return CAN_ERR_TIMEOUT;
    *pMsg = last_frame;
    has_last_frame = 0;
    return CAN_OK;
}

int CAN_BL_Init(uint32_t BaudRate, CBL_CMD_LIST *pCmdList)
{
    (void)pCmdList;
    if (link_fd < 0) return CAN_BL_ERR_CONFIG;
    baud_rate = BaudRate;
    bl_ready = 1;
    return CAN_SUCCESS;
}

static int node_answers(uint16_t NodeAddr)
{
    if (!bl_ready) return CAN_BL_ERR_CONFIG;
    return NodeAddr == NODE_ADDR ? CAN_SUCCESS : CAN_BL_ERR_TIME_OUT;
}

int CAN_BL_NodeCheck(uint16_t NodeAddr, uint32_t *pVersion, uint32_t *pType, uint32_t TimeOut)
{
    (void)TimeOut;
    int result = node_answers(NodeAddr);
    if (result != CAN_SUCCESS) return result;
    *pVersion = 0x0100;
    *pType = node_type;
    return CAN_SUCCESS;
}

int CAN_BL_Erase(uint16_t NodeAddr, uint32_t FlashSize, uint32_t TimeOut)
{
    (void)TimeOut;
    int result = node_answers(NodeAddr);
    if (result != CAN_SUCCESS) return result;
    if (FlashSize > FLASH_SIZE) return CAN_BL_ERR_SEND;
    erased_size = FlashSize;
    return CAN_SUCCESS;
}

int CAN_BL_Write(uint16_t NodeAddr, uint32_t AddrOffset, uint8_t *pData, uint32_t DataNum, uint32_t TimeOut)
{
    (void)TimeOut;
    (void)pData;
    int result = node_answers(NodeAddr);
    if (result != CAN_SUCCESS) return result;
    return AddrOffset + DataNum <= erased_size ? CAN_SUCCESS : CAN_BL_ERR_SEND;
}

int CAN_BL_Excute(uint16_t NodeAddr, uint32_t Type)
{
    int result = node_answers(NodeAddr);
    if (result != CAN_SUCCESS) return result;
    node_type = Type;
    erased_size = 0;
    return CAN_SUCCESS;
}

int CAN_BL_SetNewBaudRate(uint16_t NodeAddr, uint32_t NewBaudRate, uint32_t TimeOut)
{
    (void)TimeOut;
    int result = node_answers(NodeAddr);
    if (result != CAN_SUCCESS) return result;
    baud_rate = NewBaudRate;
    return CAN_SUCCESS;
}

int CAN_BL_GetBaudRate(uint32_t BaudRate, CBL_CMD_LIST *pCmdList)
{
    (void)BaudRate;
    (void)pCmdList;
    return (int)baud_rate;
}

int SendDataMessage(uint32_t dwID, int dwIdx, int nTot, void *pdate, int length, uint32_t dwTimeOut)
{
    (void)dwTimeOut;
    if (length < 0 || length > 8) return CAN_BL_ERR_SEND;
    CAN_msg msg;
    memset(&msg, 0, sizeof msg);
    msg.id = dwID;
    msg.len = (uint8_t)length;
    memcpy(msg.Data, pdate, (size_t)length);
    int sent = SendCANMessage(&msg, 0) == CAN_OK;
    send_result[0] = (uint8_t)dwIdx;
    send_result[1] = (uint8_t)nTot;
    send_result[2] = (uint8_t)sent;
    return sent ? CAN_SUCCESS : CAN_BL_ERR_SEND;
}

int GetSendDataResult(uint8_t *rst, int length)
{
    int n = length < (int)sizeof send_result ? length : (int)sizeof send_result;
    memcpy(rst, send_result, (size_t)n);
    return n;
}
