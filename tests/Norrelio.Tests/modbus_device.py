# A Modbus TCP device for the tests and for trying the Modbus part by hand: Debian's pymodbus
# serving 100 coils, discrete inputs (1, 0, 1, 0 ...), holding registers and input registers
# (7, 8, 9, 0 ...) on 127.0.0.1:<port>, unit 1.
import sys
from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartTcpServer

store = ModbusSlaveContext(
    di=ModbusSequentialDataBlock(0, [1, 0, 1] + [0] * 97),
    co=ModbusSequentialDataBlock(0, [0] * 100),
    hr=ModbusSequentialDataBlock(0, [0] * 100),
    ir=ModbusSequentialDataBlock(0, [7, 8, 9] + [0] * 97),
    zero_mode=True,
)
StartTcpServer(context=ModbusServerContext(slaves=store, single=True), address=("127.0.0.1", int(sys.argv[1])), allow_reuse_address=True)
