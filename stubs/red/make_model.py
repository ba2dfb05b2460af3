# Makes model.onnx, a stand-in for the trained RED model, which cannot be had here.
# It has the shape RttyRed expects: input "features" [1, bins, frames], output [1, frames / 2, tokens],
# one token per bin. Each output frame averages two feature frames and its loudest bin wins, so the
# token is the bin of the loudest tone: tones at chosen bins give the Baudot codes of those bins.
# Run with /usr/bin/python3 (Debian's python3-onnx).
import json, os
from onnx import TensorProto, checker, helper, save

here = os.path.dirname(os.path.abspath(__file__))
bins = json.load(open(os.path.join(here, "red.json")))["bins"]
graph = helper.make_graph(
    [helper.make_node("AveragePool", ["features"], ["pooled"], kernel_shape=[2], strides=[2]),
     helper.make_node("Transpose", ["pooled"], ["logp"], perm=[0, 2, 1])],
    "red_stand_in",
    [helper.make_tensor_value_info("features", TensorProto.FLOAT, [1, bins, "frames"])],
    [helper.make_tensor_value_info("logp", TensorProto.FLOAT, [1, "steps", bins])])
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="red stand-in")
model.ir_version = 8
checker.check_model(model)
save(model, os.path.join(here, "model.onnx"))
